using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using IO = System.IO;

namespace Framework.Core.Auth;

public class JwtAuthenticationHandler : AuthenticationHandler<JwtAuthenticationSchemeOptions>, IJwtTokenValidator
{
    // Cookies
    public const string TokenCookieKey = "PT";          // for jwt token
    /// <summary>
    /// Cookie name for the refresh token; this handler only reads the access-token cookie.
    /// </summary>
    public const string RefreshTokenCookieKey = "RT";

    // keyFactory to check Issuer authorization, validate signature and check that RSA Key is respected
    private readonly IKeyFactory _keyFactory;

    // curTokenProvider
    private readonly ICurTokenProvider _curTokenProvider;

    /// <summary>Initializes a new instance of the <see cref="JwtAuthenticationHandler" /> class.</summary>
    public JwtAuthenticationHandler(IKeyFactory keyFactory, ICurTokenProvider curTokenProvider, IOptionsMonitor<JwtAuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder) : base(options, logger, encoder)
    {
        _keyFactory = keyFactory;
        _curTokenProvider = curTokenProvider;
    }

    /// <summary>Valide un token (used by the APIs and by SignalR)</summary>
    /// <param name="sToken">Token to validate</param>
    public async Task<(ClaimsPrincipal, bool)> ValidateToken(string sToken)
    {
        // Mettre à jour le token en cours
        var options = Options ?? OptionsMonitor.Get(JwtAuthenticationHandlerEx.AuthType);
        // Final true is passed to the key factory; the callback fetches the public key for the
        // issuer source and key id found in the token.
        return await _keyFactory.ValidateAsync(sToken, options.ClaimsIssuer, options.Audience, async (keySrcId, keyId) =>
        {
            // Récupérer l'api pour la clé publique a partir de keyIssuersApi from keySrcId
            var item = keySrcId != null ? options.KeyIssuersApi.FirstOrDefault(x => x.Id == keySrcId) : options.KeyIssuersApi.FirstOrDefault();
            if (item == null) return null;

            // Requête HTTP en version async; the key id is one escaped segment below the api
            string url = IO.Path.Combine(item.Api, Uri.EscapeDataString(keyId));
            // A new HttpClient per key fetch; any network or JSON error is swallowed and reported
            // as no key.
            using (var client = new HttpClient())
            {
                try
                {
                    var key = await client.GetFromJsonAsync<RSAKeyDTO>(url);
                    if (key != null) return key;
                }
                catch (Exception) { }
                return null;
            }
        }, true);
    }

    /// <summary>Authenticate the token</summary>
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        try
        {
            // Vérifier if the token was already transmitted in a cookie
            string sToken = Request.Cookies[TokenCookieKey];
            // The cookie takes precedence over the Authorization header when both are present.
            if (sToken == null)
            {
                // Find the Authorization header
                string headerValue = Request.Headers["Authorization"];
                if (headerValue == null)
                {
                    _curTokenProvider.SetCurrentToken(null);
                    // No credentials means no result rather than failure, so anonymous endpoints
                    // still work.
                    return AuthenticateResult.NoResult(); // Allows anonymous continuation
                }

                // Vérifier if the headers is a Bearer containing a Jwt Token
                var authHeader = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(headerValue);
                sToken = authHeader.Parameter;
            }
            if (sToken == null)
            {
                _curTokenProvider.SetCurrentToken(null);
                return AuthenticateResult.NoResult(); // Allows anonymous continuation
            }

            // Valide the token
            _curTokenProvider.SetCurrentToken(sToken);
            var (principal, bExpired) = await ValidateToken(sToken);
            if (principal == null)
            {
                Log.Error("[AUTH] Jwt token validation failure!");
                return AuthenticateResult.Fail("Invalid Authorization Header");
            }
            // An expired token fails even when a principal was built.
            if (bExpired)
            {
                Log.Warning("[AUTH] Jwt token expired!");
                return AuthenticateResult.Fail("Invalid Authorization Header");
            }
            var ticket = new AuthenticationTicket(principal, Scheme.Name);
            return AuthenticateResult.Success(ticket);
        }
        catch (Exception e)
        {
            Log.Error(e, $"[AUTH] Jwt token exception!");
            return AuthenticateResult.Fail("Invalid Authorization Header");
        }
    }
}
