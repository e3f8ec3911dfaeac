/*
 * Supplies Blazor authentication state from a JWT kept in the browser cookie "PT", with the
 * refresh token in "RT". Both tokens are cached in fields. OnLoginChange reloads or deletes the
 * cookies and caches, then notifies subscribers. Each state query validates the access token
 * through the key factory and falls back to an anonymous state when no principal results.
 */
using Framework.Core.Auth;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;

namespace Framework.Core.Acc {
    public class AuthStateProvider<TDTO>(IBrowserCookie browserCookie, IKeyFactory keyFactory, IConfiguration config) : AuthenticationStateProvider, ITokenProvider where TDTO : UserDTO, new() {
        const string IssuerKey = "jwt:issuer";
        readonly IBrowserCookie _browserCookie = browserCookie;
        readonly IKeyFactory _keyFactory = keyFactory;
        private readonly string _sIssuer = config[IssuerKey];
        string? _sTokenCache, _sRefreshTokenCache;
        /// <summary>
        /// Starts true so the first GetToken call reads the cookies even before any OnLoginChange;
        /// once it is false, GetToken returns null without touching the cookies.
        /// </summary>
        bool _bIsLogIn = true;
        /// <summary>
        /// Shared state used whenever no principal is produced; its identity has no authentication
        /// type, so it counts as unauthenticated.
        /// </summary>
        readonly AuthenticationState _anonymous = new(new ClaimsPrincipal(new ClaimsIdentity()));

        internal async Task OnLoginChange(TDTO? usr) {
            _bIsLogIn = usr != null;
            if(_bIsLogIn) {
                // Reloads both caches from the cookies, so tokens written during login replace any
                // stale cached values.
                await ReadToken(true);
                await ReadToken(false);
            } else {
                await DeleteToken(true);
                await DeleteToken(false);
            }
            // The BuildAuthState task is passed without awaiting, because
            // NotifyAuthenticationStateChanged takes a Task.
            NotifyAuthenticationStateChanged(BuildAuthState());
        }

        public Task<string?> GetCurrentToken() => GetToken(true);

        internal async Task<string?> GetToken(bool bToken) {
            if (!_bIsLogIn) return null;
            // A null cache falls through to a cookie read, so a missing cookie is read again on
            // every call.
            if (bToken && _sTokenCache != null) return _sTokenCache;
            if (!bToken && _sRefreshTokenCache != null) return _sRefreshTokenCache;
            return await ReadToken(bToken);
        }
        private async Task<string?> ReadToken(bool bToken) {
            var sKey = bToken ? "PT" : "RT";
            var sToken = await _browserCookie.GetStringAsync(sKey);
            if(bToken) _sTokenCache = sToken;
            else _sRefreshTokenCache = sToken;
            return sToken;
        }
        private async Task DeleteToken(bool bToken) {
            var sKey = bToken ? "PT" : "RT";
            await _browserCookie.RemoveAsync(sKey);
            if(bToken)
                 _sTokenCache = null;
            else _sRefreshTokenCache = null;
        }

        public override async Task<AuthenticationState> GetAuthenticationStateAsync() {
            return await BuildAuthState();
        }
        internal async Task<TDTO?> GetUser() {
            var principal = await GetPrincipal();
            return principal == null ? default : UserDTO.Create<TDTO>(principal.Claims);
        }
        internal async Task<ClaimsPrincipal?> GetPrincipal() {
            var sToken = await GetToken(true);
            if (sToken == null) return null;
            (var principal, _) = await _keyFactory.ValidateAsync(sToken, _sIssuer, null, null, true);
            // The retry runs only when the token that failed came from the cache; a token just
            // read from the cookie is not read a second time.
            if (principal == null && sToken == _sTokenCache) {
                // the cached token may have been replaced in the cookie meanwhile
                var sCookieToken = await ReadToken(true);
                if (sCookieToken != null && sCookieToken != sToken)
                    (principal, _) = await _keyFactory.ValidateAsync(sCookieToken, _sIssuer, null, null, true);
            }
            return principal;
        }
        private async Task<AuthenticationState> BuildAuthState() {
            var principal = await GetPrincipal();
            return principal != null ? new AuthenticationState(principal) : _anonymous;
        }
    }
}
