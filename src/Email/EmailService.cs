/*
 * Sends one HTML email over SMTP with STARTTLS. The server, port, sender name, login and password
 * are read from configuration once, at construction. Subject and body are kept as instance state,
 * set through the setters before SendAsync, so an instance holds a single message at a time.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Framework.Core.Logger;
using MimeKit;

namespace Framework.Core.Email;

public class EmailService : IEmailService {
    private const string ServerId        = "Email:Server";
    private const string PortId          = "Email:Port";
    private const string NameId          = "Email:Name";
    private const string LoginId         = "Email:Login";
    private const string PasswordId      = "Email:Password";

    private readonly string _server;
    private readonly int     _port;
    private readonly string _name;
    private readonly string _login;
    private readonly string _password;

    private string _sSubject    = string.Empty;
    protected string _sBody     = string.Empty;

    /// <summary>
    /// All five keys are required: a missing one throws ArgumentNullException, and a non-numeric
    /// port throws from int.Parse.
    /// </summary>
    public EmailService(IConfiguration config) {
        string? sValue;

        sValue = config[ServerId];
        ArgumentNullException.ThrowIfNull(sValue);
        _server = sValue!;

        sValue = config[PortId];
        ArgumentNullException.ThrowIfNull(sValue);
        _port = int.Parse(sValue!);

        sValue = config[NameId];
        ArgumentNullException.ThrowIfNull(sValue);
        _name = sValue!;

        sValue = config[LoginId];
        ArgumentNullException.ThrowIfNull(sValue);
        _login = sValue!;

        sValue = config[PasswordId];
        ArgumentNullException.ThrowIfNull(sValue);
        _password = sValue!;
    }

    public void SetSubject(string sSubject) => _sSubject = sSubject;
    public void SetBody(string sBody) => _sBody = sBody;
    /// <summary>
    /// A newline goes in front of every part, even when the body is empty. Since the body is sent
    /// as HTML, these newlines do not show as line breaks.
    /// </summary>
    public void AddBody(string sBodyPart) => _sBody = _sBody + "\n" + sBodyPart;
    public void ClearBody() => _sBody = string.Empty;

    public virtual async Task SendAsync(string sToName, string sToAddress, string? sFromName = null, string? sFromAddress = null) {
        if (_sSubject == null)
            throw new NullReferenceException("Subject is empty.");

        if (_sBody == null)
            throw new NullReferenceException("Body is empty.");

        var mailMsg = new MimeMessage();

        // The sender is overridden only when both name and address are given. Otherwise the
        // configured name is used, with the login as the address.
        mailMsg.From.Add(sFromName != null && sFromAddress!=null ? new MailboxAddress(sFromName, sFromAddress)
                                                                 : new MailboxAddress(_name, _login)
                        );

        mailMsg.To.Add(new MailboxAddress(sToName, sToAddress));
        mailMsg.Subject = _sSubject;
        mailMsg.Body    = new TextPart(MimeKit.Text.TextFormat.Html) { Text = _sBody };

        // Each send opens its own connection, authenticates, sends, and disconnects with QUIT, so
        // nothing is kept open between calls.
        using (var smtp = new MailKit.Net.Smtp.SmtpClient()) {
            await smtp.ConnectAsync(_server, _port, SecureSocketOptions.StartTls);
            await smtp.AuthenticateAsync(_login, _password);

            await smtp.SendAsync(mailMsg);
            await smtp.DisconnectAsync(true);
        }
    }
}
