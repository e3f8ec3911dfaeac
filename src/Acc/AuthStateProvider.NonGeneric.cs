using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Framework.Core.Auth;
using Framework.Core.Utils;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Framework.Core.Acc;

public class AuthStateProvider : AuthenticationStateProvider, ITokenProvider {
    const string IssuerKey = "jwt:issuer";
    readonly IBrowserCookie _browserCookie;
    readonly IKeyFactory _keyFactory;
    readonly string _sIssuer;

    private string _sTokenCache;
    private string _sRefreshTokenCache;
    private bool _bIsLogIn = true;

    private readonly AuthenticationState _anonymous = new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

    public AuthStateProvider(IBrowserCookie browserCookie, IKeyFactory keyFactory, IConfiguration config) {
        _browserCookie = browserCookie;
        _keyFactory = keyFactory;
        _sIssuer = config[IssuerKey];
    }
    internal async Task OnLoginChange(UserDTO? usr) {
        _bIsLogIn = usr != null;
        if (_bIsLogIn) {
            await ReadToken(true);
            await ReadToken(false);
        } else {
            _sTokenCache = null;
            _sRefreshTokenCache = null;
            await _browserCookie.RemoveAsync("PT");
            await _browserCookie.RemoveAsync("RT");
        }
        var authState = BuildAuthState();
        NotifyAuthenticationStateChanged(authState);
    }

    public Task<string?> GetCurrentToken() => GetToken(true);

    internal async Task<string?> GetToken(bool bToken) {
        if (!_bIsLogIn)
            return null;
        if (bToken && _sTokenCache is not null)
            return _sTokenCache;
        if (!bToken && _sRefreshTokenCache is not null)
            return _sRefreshTokenCache;
        var res = await ReadToken(bToken);
        return res;
    }

    private async Task<string?> ReadToken(bool bToken) {
        string sKey = bToken ? "PT" : "RT";
        var sToken = await _browserCookie.GetStringAsync(sKey);
        if (bToken)
            _sTokenCache = sToken;
        else
            _sRefreshTokenCache = sToken;
        return sToken;
    }

    /// <summary>
    /// This method is called by the Router component to obtain the authentication state
    /// </summary>
    public override async Task<AuthenticationState> GetAuthenticationStateAsync() {
        var res = await BuildAuthState();
        return res;
    }

    internal async Task<UserDTO?> GetUser() {
        var principal = await GetPrincipal();
        UserDTO? res = principal != null
            ? UserDTO.Create<UserDTO>(principal.Claims)
            : null;
        return res;
    }

    internal async Task<ClaimsPrincipal?> GetPrincipal() {
        var sToken = await GetToken(true);
        if (sToken is null)
            return null;
        var (principal, bExpired) = await _keyFactory.ValidateAsync(
            sToken, _sIssuer, null, null, true);
        return principal;
    }

    async Task<AuthenticationState> BuildAuthState() {
        var principal = await GetPrincipal();
        var authState = principal switch {
            not null => new AuthenticationState(principal),
            _ => _anonymous
        };
        return authState;
    }
}
