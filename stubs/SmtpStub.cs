// Stand-in for an SMTP server (stubs/): no mail server can be had here. It listens on 127.0.0.1,
// answers EHLO with STARTTLS and AUTH, upgrades to TLS with the certificate it is given, accepts
// AUTH PLAIN or LOGIN for its one login, takes MAIL FROM, RCPT TO and DATA, and keeps every message
// it received for its caller.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Framework.Core.Stubs;

public sealed class SmtpStub : IDisposable
{
    public record Message(string? From, string[] To, string Data);

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _cert;
    private readonly string _sLogin, _sPassword;

    public List<Message> Messages { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SmtpStub(X509Certificate2 cert, string sLogin, string sPassword)
    {
        _cert = cert;
        _sLogin = sLogin;
        _sPassword = sPassword;
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    private static (StreamReader, StreamWriter) Open(Stream stream)
        => (new StreamReader(stream, Encoding.UTF8), new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true });

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        var (reader, writer) = Open(stream);
        bool bTls = false, bAuth = false;
        string? sFrom = null;
        var to = new List<string>();

        await writer.WriteLineAsync("220 localhost SMTP stand-in");
        while (await reader.ReadLineAsync() is string sLine)
        {
            string[] arParts = sLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (arParts.FirstOrDefault()?.ToUpperInvariant())
            {
                case "EHLO":
                    await writer.WriteLineAsync("250-localhost");
                    if (!bTls)
                        await writer.WriteLineAsync("250-STARTTLS");
                    await writer.WriteLineAsync("250 AUTH PLAIN LOGIN");
                    break;
                case "STARTTLS":
                    await writer.WriteLineAsync("220 Ready to start TLS");
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(_cert);
                    stream = ssl;
                    (reader, writer) = Open(stream);
                    bTls = true;
                    break;
                case "AUTH":
                    bAuth = await AuthAsync(arParts, reader, writer);
                    await writer.WriteLineAsync(bAuth ? "235 Authentication succeeded" : "535 Authentication credentials invalid");
                    break;
                case "MAIL" when !bAuth:
                    await writer.WriteLineAsync("530 Authentication required");
                    break;
                case "MAIL":
                    sFrom = Address(sLine);
                    to.Clear();
                    await writer.WriteLineAsync("250 OK");
                    break;
                // RCPT and DATA are taken without checking for a login or an earlier MAIL. A
                // standard SMTP server answers commands out of sequence with 503 bad sequence.
                case "RCPT":
                    to.Add(Address(sLine));
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "DATA":
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while (await reader.ReadLineAsync() is string sData && sData != ".")
                        data.Append(sData.StartsWith("..") ? sData[1..] : sData).Append("\r\n");
                    lock (Messages)
                        Messages.Add(new Message(sFrom, to.ToArray(), data.ToString()));
                    await writer.WriteLineAsync("250 OK queued");
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 Bye");
                    return;
                // HELO, RSET and NOOP get 502 here, although a standard SMTP server must accept
                // them.
                default:
                    await writer.WriteLineAsync("502 Command not implemented");
                    break;
            }
        }
    }

    // AUTH PLAIN [initial response] carries "\0login\0password"; AUTH LOGIN asks for each in turn
    private async Task<bool> AuthAsync(string[] arParts, StreamReader reader, StreamWriter writer)
    {
        string? sLogin, sPassword;
        switch (arParts.ElementAtOrDefault(1)?.ToUpperInvariant())
        {
            // Only the login and password are checked; the first, authorization part of the PLAIN
            // response is ignored.
            case "PLAIN":
                string? sResp = arParts.ElementAtOrDefault(2);
                if (sResp == null)
                {
                    await writer.WriteLineAsync("334 ");
                    sResp = await reader.ReadLineAsync();
                }
                string[] arCreds = Decode(sResp).Split('\0');
                if (arCreds.Length != 3)
                    return false;
                (sLogin, sPassword) = (arCreds[1], arCreds[2]);
                break;
            case "LOGIN":
                await writer.WriteLineAsync("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Username:")));
                sLogin = Decode(await reader.ReadLineAsync());
                await writer.WriteLineAsync("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Password:")));
                sPassword = Decode(await reader.ReadLineAsync());
                break;
            default:
                return false;
        }
        return sLogin == _sLogin && sPassword == _sPassword;
    }

    private static string Decode(string? sBase64)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(sBase64 ?? string.Empty)); }
        catch (FormatException) { return string.Empty; }
    }

    private static string Address(string sLine)
    {
        int iStart = sLine.IndexOf('<'), iEnd = sLine.IndexOf('>');
        return iStart >= 0 && iEnd > iStart ? sLine[(iStart + 1)..iEnd] : sLine[(sLine.IndexOf(':') + 1)..].Trim();
    }
}
