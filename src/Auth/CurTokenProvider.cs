using System.Threading.Tasks;

namespace Framework.Core.Auth;

/// <summary>
/// Scoped per request, so the stored token belongs to the current request only; null means no token
/// was sent.
/// </summary>
public class CurTokenProvider : ICurTokenProvider
{
    // Token string
    private string _sToken;

    /// <summary>Set the current token</summary>
    public void SetCurrentToken(string sToken) => _sToken = sToken;

    /// <summary>Retrieve token if defined (from a server Web Page for example)</summary>
    public Task<string> GetCurrentToken() => Task.FromResult(_sToken);
}
