/*
 * Supplies Blazor authentication state from two browser cookies, "PT" for the access token and
 * "RT" for the refresh token, each mirrored in a memory cache. GetPrincipal validates the access
 * token with the key factory against the configured issuer, and the resulting principal, or an
 * anonymous one, becomes the state. UserService calls OnLoginChange after writing the cookies or
 * on logout; it reloads or clears caches and cookies, then notifies subscribers. While the login
 * flag is false, every token request returns null without reading cookies.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Framework.Core.Auth;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Framework.Core.User
{
    public class AuthStateProvider : AuthenticationStateProvider, ITokenProvider
    {
        const string IssuerKey = "jwt:issuer";
        private readonly IBrowserCookie _browserCookie;
        private readonly IKeyFactory _keyFactory;
        private readonly string _sIssuer;

        string? _sTokenCache;
        string? _sRefreshTokenCache;
        /// <summary>
        /// Starts true so tokens already in cookies are read before any login change; only a logout
        /// sets it false.
        /// </summary>
        bool _bIsLogIn = true;

        /// <summary>
        /// Shared state whose identity has no authentication type, so it counts as not
        /// authenticated.
        /// </summary>
        private readonly AuthenticationState _anonymous =
            new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

        public AuthStateProvider(IBrowserCookie browserCookie, IKeyFactory keyFactory, IConfiguration config)
        {
            _browserCookie = browserCookie;
            _keyFactory = keyFactory;
            _sIssuer = config[IssuerKey];
        }

        #region ITokenProvider

        // note: the only idea for this was to remove the token from the memory here when logged out
        internal async Task OnLoginChange(UserDTO? usr)
        {
            _bIsLogIn = (usr != null);
            // On login UserService has just written the cookies, so both caches are refilled from
            // them instead of keeping older values.
            if (_bIsLogIn)
            {
                await ReadToken(true);
                await ReadToken(false);
            }
            else
            {
                _sTokenCache = null;
                _sRefreshTokenCache = null;
                await _browserCookie.RemoveAsync("PT");
                await _browserCookie.RemoveAsync("RT");
            }

            // The state task is passed unawaited; subscribers await the token validation
            // themselves.
            NotifyAuthenticationStateChanged(BuildAuthState());
        }

        public Task<string?> GetCurrentToken() => GetToken(true);

        /// <summary>
        /// True selects the access token, false the refresh token. A cache hit skips the cookie; a
        /// null cache is re-read, so a missing cookie is read again on every call.
        /// </summary>
        internal async Task<string?> GetToken(bool bToken)
        {
            if (!_bIsLogIn) return null;
            if (bToken && (_sTokenCache != null)) return _sTokenCache;
            if (!bToken && (_sRefreshTokenCache != null)) return _sRefreshTokenCache;

            return await ReadToken(bToken);
        }

        private async Task<string?> ReadToken(bool bToken)
        {
            var sKey = bToken ? "PT" : "RT";
            var sToken = await _browserCookie.GetStringAsync(sKey);

            if (bToken)
                _sTokenCache = sToken;
            else
                _sRefreshTokenCache = sToken;

            return sToken;
        }

        #endregion ITokenProvider

        public override async Task<AuthenticationState> GetAuthenticationStateAsync()
        {
            return await BuildAuthState();
        }

        internal async Task<UserDTO?> GetUser()
        {
            var princ = await GetPrincipal();
            return (princ != null) ? UserDTO.Create(princ.Claims) : null;
        }

        internal async Task<ClaimsPrincipal?> GetPrincipal()
        {
            var sToken = await GetToken(true);
            if (sToken == null) return null;

            var (princ, bValid) = await _keyFactory.ValidateAsync(sToken, _sIssuer);
            // Only a token taken from the cache is retried. Example: the cache holds stale token A
            // while the cookie now holds B; A fails, ReadToken caches B and B is validated. If the
            // cookie is empty or still A, the result stays null.
            if (!bValid && sToken == _sTokenCache)
            {
                // the cached token may have been replaced in the cookie meanwhile
                var sCookieToken = await ReadToken(true);
                if (sCookieToken != null && sCookieToken != sToken)
                    (princ, bValid) = await _keyFactory.ValidateAsync(sCookieToken, _sIssuer);
            }
            return bValid ? princ : null;
        }

        private async Task<AuthenticationState> BuildAuthState()
        {
            var principal = await GetPrincipal();
            return (principal != null) ? new AuthenticationState(principal) : _anonymous;
        }
    }
}
