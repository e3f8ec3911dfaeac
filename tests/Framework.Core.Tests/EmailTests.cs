/*
 * Sends mail through EmailService, configured in memory, to an SmtpStub listening on a loopback
 * port. It checks the envelope sender, the recipients and the headers the stub kept for each
 * message. A wrong password must raise MailKit's AuthenticationException and deliver nothing.
 */
using System.Security.Cryptography.X509Certificates;
using Framework.Core.Email;
using Framework.Core.Stubs;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Framework.Core.Tests;

public class EmailTests
{
    /// <summary>
    /// The port comes from the stub, which bound a free port when it started listening.
    /// </summary>
    static IEmailService Service(SmtpStub smtp, string sPassword) => new EmailService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> {
        ["Email:Server"] = "localhost",
        ["Email:Port"] = smtp.Port.ToString(),
        ["Email:Name"] = "Framework",
        ["Email:Login"] = "noreply@example.org",
        ["Email:Password"] = sPassword,
    }).Build());

    [Fact]
    public async Task Send_DeliversOverStartTlsWithLogin_AndAWrongPasswordFails()
    {
        // The stub accepts only this login and password, and it upgrades to TLS with this
        // localhost certificate.
        using var smtp = new SmtpStub(X509Certificate2.CreateFromPemFile("Data/localhost.crt", "Data/localhost.key"), "noreply@example.org", "secret");
        var mail = Service(smtp, "secret");
        mail.SetSubject("Welcome");
        mail.SetBody("<b>Hello</b>");
        // AddBody appends to what SetBody set, with a CRLF between them, as the Data check shows.
        mail.AddBody("<i>again</i>");

        await mail.SendAsync("Ann", "ann@example.org");
        // With a sender name and address given, both the envelope sender and the From header use
        // them instead of the configured Name and Login.
        await mail.SendAsync("Bob", "bob@example.org", "Shop", "shop@example.org");

        var (first, second) = (smtp.Messages[0], smtp.Messages[1]);
        Assert.Equal("noreply@example.org", first.From);
        Assert.Equal(["ann@example.org"], first.To);
        Assert.Contains("Subject: Welcome", first.Data);
        Assert.Contains("From: Framework <noreply@example.org>", first.Data);
        Assert.Contains("Content-Type: text/html", first.Data);
        Assert.Contains("<b>Hello</b>\r\n<i>again</i>", first.Data);
        Assert.Equal("shop@example.org", second.From);
        Assert.Equal(["bob@example.org"], second.To);
        Assert.Contains("From: Shop <shop@example.org>", second.Data);

        await Assert.ThrowsAsync<AuthenticationException>(() => Service(smtp, "wrong").SendAsync("Ann", "ann@example.org"));
        // The count stays at two because the failed login delivered nothing.
        Assert.Equal(2, smtp.Messages.Count);
    }
}
