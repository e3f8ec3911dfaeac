/*
 * Supplies a single token fixed at construction, returned as an already completed task on every
 * call.
 */
using System.Threading.Tasks;

namespace Framework.Core.Auth;

public class FixedTokenProvider : ITokenProvider
{
    // Token string
    private readonly string _sToken;

    // Constructor
    public FixedTokenProvider(string sToken)
    {
        _sToken = sToken;
    }

    /// <summary>Retrieve the token</summary>
    public Task<string> GetCurrentToken() => Task.FromResult(_sToken);
}
