/*
 * Supplies the Blazor authentication state and the access token from the "PT" and "RT" browser
 * cookies. ReadToken copies a cookie into one of two cache fields, and GetToken serves the cache,
 * falling back to the cookie when that cache is null. The principal is rebuilt on every request by
 * validating the "PT" token against the configured issuer; a missing or invalid token yields the
 * shared anonymous state. OnLoginChange reloads or clears both caches and cookies, then notifies
 * subscribers.
 */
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
    /// <summary>
    /// Starting at true lets GetToken read existing cookies before OnLoginChange has ever run; once
    /// false, GetToken returns null whatever the cookies hold.
    /// </summary>
    private bool _bIsLogIn = true;

    /// <summary>
    /// One empty-identity state is reused for every unauthenticated result; a ClaimsIdentity with
    /// no authentication type reports IsAuthenticated as false.
    /// </summary>
    private readonly AuthenticationState _anonymous = new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

    public AuthStateProvider(IBrowserCookie browserCookie, IKeyFactory keyFactory, IConfiguration config) {
        _browserCookie = browserCookie;
        _keyFactory = keyFactory;
        _sIssuer = config[IssuerKey];
    }
    internal async Task OnLoginChange(UserDTO? usr) {
        _bIsLogIn = usr != null;
        if (_bIsLogIn) {
            // Both cookies are re-read here because UserService writes the new cookie values
            // before it calls this method.
            await ReadToken(true);
            await ReadToken(false);
        } else {
            _sTokenCache = null;
            _sRefreshTokenCache = null;
            await _browserCookie.RemoveAsync("PT");
            await _browserCookie.RemoveAsync("RT");
        }
        // The task from BuildAuthState is handed over unawaited, because
        // NotifyAuthenticationStateChanged takes a Task<AuthenticationState>.
        NotifyAuthenticationStateChanged(BuildAuthState());
    }

    public Task<string?> GetCurrentToken() => GetToken(true);

    internal async Task<string?> GetToken(bool bToken) {
        if (!_bIsLogIn)
            return null;
        if (bToken && _sTokenCache is not null)
            return _sTokenCache;
        if (!bToken && _sRefreshTokenCache is not null)
            return _sRefreshTokenCache;
        return await ReadToken(bToken);
    }

    private async Task<string?> ReadToken(bool bToken) {
        string sKey = bToken ? "PT" : "RT";
        var sToken = await _browserCookie.GetStringAsync(sKey);
        // A null cookie value is cached as null, so the next GetToken call reads the cookie again.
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
        return await BuildAuthState();
    }

    internal async Task<UserDTO?> GetUser() {
        var principal = await GetPrincipal();
        return principal != null
            ? UserDTO.Create<UserDTO>(principal.Claims)
            : null;
    }

    internal async Task<ClaimsPrincipal?> GetPrincipal() {
        var sToken = await GetToken(true);
        if (sToken is null)
            return null;
        var (principal, _) = await _keyFactory.ValidateAsync(
            sToken, _sIssuer, null, null, true);
        return principal;
    }

    async Task<AuthenticationState> BuildAuthState() {
        var principal = await GetPrincipal();
        return principal switch {
            not null => new AuthenticationState(principal),
            _ => _anonymous
        };
    }
}
