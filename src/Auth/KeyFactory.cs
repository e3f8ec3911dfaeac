/*
 * Issues and validates RSA-signed JWTs and manages opaque refresh tokens. Signing key pairs are
 * cached in _keys under _mutex, or found, read and written through IKeyStorage when one is
 * supplied; BuildTokenAsync reuses a key that lasts past twice its signing horizon or generates
 * one, then writes a kid header, optionally prefixed, that ValidateAsync splits to find the public
 * key in the cache, in storage or through a caller resolver. Tokens without expiry carry a random
 * iex value in both header and claims, which validation compares. Refresh tokens live in memory in
 * _refreshTokens under a lock, and RefreshTokenAsync rotates them by linking old and new items.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Framework.Core.Utils;
using Framework.Utils;
using Microsoft.IdentityModel.Tokens;
using Serilog;

namespace Framework.Core.Auth;

public class KeyFactory : IKeyFactory
{
    /// <summary>
    /// Key pairs cached in memory; entries added by RegisterPublicKeyAsync hold only a public key.
    /// Every access happens while holding _mutex.
    /// </summary>
    private List<KeyItem> _keys = new List<KeyItem>();
    private readonly IKeyStorage _keyStorage = null;
    /// <summary>
    /// When set, written before the key id as "prefix|id"; ValidateAsync consults storage only for
    /// tokens whose prefix equals this value.
    /// </summary>
    private readonly string _sKeyPrefix = null;

    /// <summary>
    /// Negative means no refresh lifetime, so signing keys are sized from the token lifetime alone.
    /// </summary>
    private readonly int _nRefreshTTLDays = -1;
    private readonly List<RefreshKeyItem> _refreshTokens = new List<RefreshKeyItem>();

    /// <summary>
    /// SemaphoreSlim is not reentrant, so code already holding it must not call methods that take
    /// it again.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new SemaphoreSlim(1, 1);

    public const string KeyIdentifier = "kid";
    /// <summary>
    /// Name of both the header and the claim that hold the random marker of a non-expiring token;
    /// validation requires the two to match.
    /// </summary>
    public const string ExpTimeIgnorer = "iex";

    private const string TokenExceptionKey = "Token";

    public int RefreshTTLDays => _nRefreshTTLDays;

    public KeyFactory(
        string sKeyPrefix = null,
        IKeyStorage keyStorage = null,
        int nRefreshTTLDays = -1)
    {
        _sKeyPrefix = sKeyPrefix;
        _keyStorage = keyStorage;
        _nRefreshTTLDays = nRefreshTTLDays;
    }

    /// <summary>
    /// Example: fExpHour 1 with nRefreshTTLDays 7 gives a key horizon of 168 hours, so a cached key
    /// is reused only if it lasts at least 336 hours from now; with nRefreshTTLDays -1 the horizon
    /// is 1 hour and the threshold 2 hours.
    /// </summary>
    public async Task<string> BuildTokenAsync(string sIssuer, IEnumerable<Claim> claims, float fExpHour, string? sAudience = null)
    {
        float fRSAExpHour = _nRefreshTTLDays < 0 ? fExpHour : (24 * _nRefreshTTLDays);
        // The horizon never falls below the token lifetime, e.g. a 200-hour token with a 7-day TTL
        // uses 200.
        if (fExpHour > fRSAExpHour)
            fRSAExpHour = fExpHour;

        DateTime curTime = DateTime.UtcNow;
        DateTime tokenExpTime = curTime.AddHours(fExpHour);

        string keyId;
        using (await AsyncLocker.Lock(_mutex))
        {
            // Doubling makes any reused key outlast every token signed with it now.
            DateTime expTime = curTime.AddHours(2 * fRSAExpHour);
            KeyItem? item = null;

            if (_keyStorage != null)
            {
                // The expiry argument is null when the horizon is zero or negative.
                var keyDTO = await _keyStorage.OnFindKey(claims, fRSAExpHour > 0 ? expTime : null, false);

                if (keyDTO != null)
                    item = new KeyItem()
            {
                Id = keyDTO.Id,
                    ExpTime = keyDTO.ExpTime,
                    PrivateKey = keyDTO.Key
                };
            }
            else
            {
                // Without storage, the newest cached private key lasting past expTime is reused; a
                // non-positive horizon accepts only keys with no expiry.
                if (fRSAExpHour > 0)
                {
                    item = _keys
                            .Where(x => x.PrivateKey != null && x.ExpTime != null && x.ExpTime >= expTime)
                            .LastOrDefault();
                }
                else
                {
                    item = _keys
                            .Where(x => x.PrivateKey != null && x.ExpTime == null)
                            .LastOrDefault();
                }
            }

            // If not found create new one
            if (item == null)
            {
                // Cleanup keys
                _keys = _keys.Except(_keys.Where(x => x.ExpTime <= curTime)).ToList();
                // The preceding cleanup drops cached keys already expired, while null-expiry keys
                // stay because the comparison is false. GenerateKeys runs inside the lock and adds
                // the new key to _keys itself.
                item = await GenerateKeys(claims, 2 * fRSAExpHour);
            }

            keyId = item.Id;
        }

        string tokenKeyId = keyId;

        // e.g. prefix "svc" and id "abc" give kid "svc|abc".
        if (!String.IsNullOrEmpty(_sKeyPrefix))
            tokenKeyId = tokenKeyId.Insert(0, _sKeyPrefix + "|");

        // Runs after the lock is released because GetInternalKeyDTOAsync takes the same semaphore.
        RsaSecurityKey rsaKey = (await GetRSAKeyAsync(keyId, false))!;

        SigningCredentials creds = new SigningCredentials(rsaKey, SecurityAlgorithms.RsaSha256);

        // Important - new list will be created
        List<Claim> locClaims = claims.ToList();
        string? sExpIgnorValue = null;

        // A non-positive lifetime makes a token with no exp claim, marked by a new GUID stored as
        // an iex claim here and as an iex header below.
        if (fExpHour <= 0)
        {
            sExpIgnorValue = Guid.NewGuid().ToString();
            locClaims.Add(new Claim(ExpTimeIgnorer, sExpIgnorValue));
        }

        JwtSecurityToken token = new JwtSecurityToken(
            sIssuer,
            sAudience,
            claims: locClaims,
            notBefore: curTime,
            expires: fExpHour > 0 ? tokenExpTime : null,
            signingCredentials: creds);

        token.Header.Add(KeyIdentifier, tokenKeyId);

        if (fExpHour <= 0)
            token.Header.Add(ExpTimeIgnorer, sExpIgnorValue);

        var jwtTokenHandler = new JwtSecurityTokenHandler();

        return jwtTokenHandler.WriteToken(token);
    }

    /// <summary>
    /// Returns only the random string; issuer, claims and token lifetime stay in memory for
    /// RefreshTokenAsync.
    /// </summary>
    public async Task<string> BuildRefreshTokenAsync(string sIssuer, IEnumerable<Claim> claims, string? sReqIP,
        float fTokenExpHour)
    {
        var refreshToken = await BuildRefreshKeyAsync(sIssuer, claims, sReqIP, fTokenExpHour);

        return refreshToken.Token;
    }

    /// <summary>
    /// Looks the token up by exact string, rejects missing, expired or already replaced items with
    /// a RestException, then issues a new access token, without audience, and a new refresh token
    /// from the stored issuer, claims and lifetime. Linking old to new makes any later reuse of the
    /// old string fail as revoked.
    /// </summary>
    public async Task<(string? sToken, string? sRefreshToken)> RefreshTokenAsync(string? sRefreshToken, string? sReqIP)
    {
        if (sRefreshToken == null)
        {
            Log.Error($"[User] [IP={sReqIP}] - Null refresh token!");
            throw new RestException(TokenExceptionKey, "Invalid token");
        }

        // The new item records this value as CreatedByIP.
        if (sReqIP == null)
        {
            Log.Error($"[User] [IP={sReqIP}] - Invalid request IP!");
            throw new RestException(TokenExceptionKey, "Invalid token");
        }

        RefreshKeyItem? oldKey;
        // Locked because BuildRefreshKeyAsync may add and remove items at the same time.
        lock (_refreshTokens)
            oldKey = _refreshTokens.FirstOrDefault(x => x.Token == sRefreshToken);

        if (oldKey == null)
        {
            Log.Error($"[User] [IP={sReqIP}] - Missing refresh token!");
            throw new RestException(TokenExceptionKey, "Invalid token");
        }

        var claimName = oldKey.Claims!.FirstOrDefault(x => x.MatchClaim("name"));
        string? sUserName = claimName?.Value;

        // Expiry is checked first, so an expired item that was also replaced reports "Expired
        // token".
        if (oldKey.IsExpired)
        {
            Log.Information($"[User] [IP={sReqIP}] {sUserName}- Token expired");
            throw new RestException(TokenExceptionKey, "Expired token");
        }

        if (oldKey.IsRevoked)
        {
            Log.Error($"[User] [IP={sReqIP}] {sUserName} - Attempt to use revoked token!");
            throw new RestException(TokenExceptionKey, "Invalid token");
        }

        var sToken = await BuildTokenAsync(oldKey.Issuer!, oldKey.Claims!, oldKey.TokenExpHour);
        var newKey = await BuildRefreshKeyAsync(oldKey.Issuer!, oldKey.Claims!, sReqIP, oldKey.TokenExpHour);

        oldKey.ReplacedBy = newKey;
        newKey.PreviousKey = oldKey;

        return (sToken, newKey.Token);
    }

    // Return true, if token validated, but expired
    public async Task<(ClaimsPrincipal? principal, bool bExpired)> ValidateAsync(
        string sToken, string sIssuer, string? sAudience = null,
        Func<string?, string, Task<RSAKeyDTO?>>? onKeyResolver = null,
        bool bValidateSigningKey = true)
    {
        // Any exception, such as an unparsable token, a missing kid, or a signature or lifetime
        // failure in ValidateToken, lands in the catch and returns (null, true).
        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();

            // Parsing only; nothing is verified until ValidateToken or the manual checks below.
            JwtSecurityToken token = tokenHandler.ReadJwtToken(sToken);

            if (bValidateSigningKey)
            {
                var keyId = token.Header.Kid;
                string? keySrcId = null;

                // e.g. "svc|abc" gives source "svc" and id "abc"; a kid without '|' keeps keySrcId
                // null.
                var keyIds = keyId.Split('|', StringSplitOptions.RemoveEmptyEntries);

                if (keyIds.Length > 1)
                {
                    keySrcId = keyIds[0];
                    keyId = keyIds[1];
                }

                // Storage is consulted only when the token's prefix equals this factory's; other
                // tokens look only in the cache before falling back to onKeyResolver.
                var secKey = await GetKeyAsync(keyId, keySrcId == _sKeyPrefix);

                if ((secKey == null) && (onKeyResolver != null))
                {
                    // The resolver gets the source prefix and bare id; its key is cached as
                    // public, so later tokens with that id skip the resolver until the key
                    // expires.
                    var keyDTO = await onKeyResolver(keySrcId, keyId);

                    if (keyDTO == null)
                        return (null, true);

                    await RegisterPublicKeyAsync(keyDTO);
                    secKey = await GetKeyAsync(keyId, true);
                }

                // An iex header that is present but null is rejected.
                if (token.Header.TryGetValue(ExpTimeIgnorer, out var sExpIgnorValue) && (sExpIgnorValue == null))
                {
                    return (null, true);
                }

                // Issuer and audience are checked only when their arguments are non-null.
                var principal = tokenHandler.ValidateToken(sToken, new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = secKey,

                    // If infinite token, skip expiration check
                    ValidateLifetime = sExpIgnorValue == null,

                    ValidateIssuer = sIssuer != null,
                    ValidIssuer = sIssuer,

                    ValidateAudience = sAudience != null,
                    ValidAudience = sAudience,
                }, out SecurityToken validatedToken);

                // For ordinary tokens both the claim and the header value are null, so they pass.
                if (principal.FindFirstValue(ExpTimeIgnorer) != (string)sExpIgnorValue!)
                    return (null, true);

                bool bExpired = false;

                if (sExpIgnorValue == null)
                {
                    DateTime time = DateTime.UtcNow;
                    // With lifetime validation on, an expired token normally throws above, so this
                    // is true only for a token the handler still accepted.
                    bExpired = ((token.ValidFrom > time) || (token.ValidTo < time));
                }

                return (principal, bExpired);
            }
            else
            {
                // The signature is not verified on this path; only the iex match, time window,
                // issuer and audience are checked.
                bool bExpired = false;

                if (token.Header.TryGetValue(ExpTimeIgnorer, out var sExpIgnorValue) && (sExpIgnorValue != null))
                {
                    var expIgnorer = token.Claims.FirstOrDefault(obj => (obj.Type == ExpTimeIgnorer));

                    // The iex claim must exist and equal the header value.
                    if ((expIgnorer == null) || (expIgnorer.Value != (string)sExpIgnorValue))
                        return (null, true);
                }
                else
                {
                    DateTime time = DateTime.UtcNow;
                    // e.g. a token valid 10:00 to 11:00 checked at 11:05 gives bExpired true, yet
                    // the principal is still returned.
                    bExpired = ((token.ValidFrom > time) || (token.ValidTo < time));
                }

                if (sIssuer != null)
                {
                    if (token.Issuer != sIssuer)
                        return (null, true);
                }

                if (sAudience != null)
                {
                    if (!token.Audiences.Contains(sAudience))
                        return (null, true);
                }

                // The identity's authentication type is the header typ value.
                var user = new ClaimsPrincipal(new ClaimsIdentity(token.Claims, token.Header.Typ));

                return (user, bExpired);
            }
        }
        catch (Exception)
        {
            return (null, true);
        }
    }

    public Task<RsaSecurityKey?> GetKeyAsync(string sId, bool bCheckStorage = true) => GetRSAKeyAsync(sId, true, bCheckStorage);
    /// <summary>
    /// Always allows a storage lookup.
    /// </summary>
    public Task<RSAKeyDTO?> GetKeyDTOAsync(string sId) => GetInternalKeyDTOAsync(sId, true);

    /// <summary>
    /// An entry with the same id is left as is, not updated.
    /// </summary>
    public async Task RegisterPublicKeyAsync(RSAKeyDTO key)
    {
        using (await AsyncLocker.Lock(_mutex))
        {
            KeyItem? item = _keys.FirstOrDefault(obj => (obj.Id == key.Id));

            if (item == null)
                _keys.Add(new KeyItem()
            {
                Id = key.Id,
                    ExpTime = key.ExpTime,
                    PublicKey = key.Key
            });
        }
    }

    /// <summary>
    /// Base64 of 64 random bytes gives an 88-character token; ExpTime is now plus the refresh TTL
    /// in days.
    /// </summary>
    private Task<RefreshKeyItem> BuildRefreshKeyAsync(string sIssuer, IEnumerable<Claim> claims, string? sReqIP,
        float fTokenExpHour)
    {
        var randomNumber = new byte[64];
        
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(randomNumber);

        RefreshKeyItem newKey = new()
        {
            Token = Convert.ToBase64String(randomNumber),
            Issuer = sIssuer,
            Claims = claims.ToList(),
            TokenExpHour = fTokenExpHour,
            CreatedTime = DateTime.UtcNow,
            ExpTime = DateTime.UtcNow.AddDays(_nRefreshTTLDays),
            CreatedByIP = sReqIP
        };
        
        // Each new token triggers a sweep: inactive items older than the TTL are removed and their
        // links cleared both ways. With a TTL of 7, a revoked item created 8 days ago goes, while
        // one created 2 days ago stays, so its reuse still reports revoked.
        lock (_refreshTokens)
        {
            _refreshTokens.Add(newKey);

            var victims = _refreshTokens.Where(obj => (obj.CanDispose(_nRefreshTTLDays))).ToList();

            foreach (var victim in victims)
            {
                _refreshTokens.Remove(victim);

                if (victim.ReplacedBy != null)
                {
                    victim.ReplacedBy.PreviousKey = null;
                    victim.ReplacedBy = null;
                }
                if (victim.PreviousKey != null)
                {
                    victim.PreviousKey.ReplacedBy = null;
                    victim.PreviousKey = null;
                }
            }
        }

        return Task.FromResult(newKey);
    }

    /// <summary>
    /// Key bytes are PKCS#1, as exported by GenerateKeys; the RSA instance lives as long as the
    /// returned key.
    /// </summary>
    private async Task<RsaSecurityKey?> GetRSAKeyAsync(string sId, bool bPublic, bool bCheckStorage = true)
    {
        var key = await GetInternalKeyDTOAsync(sId, bPublic, bCheckStorage);

        if (key == null)
            return null;

        RSA rsa = RSA.Create();
        if (bPublic)
            rsa.ImportRSAPublicKey(key.Key, out int _);
        else
            rsa.ImportRSAPrivateKey(key.Key, out int _);

        return new RsaSecurityKey(rsa);
    }

    /// <summary>
    /// A storage result is returned without caching or an expiry check; a cached item past ExpTime
    /// is evicted and reported missing. A null ExpTime compares false, so such keys never expire.
    /// </summary>
    private async Task<RSAKeyDTO?> GetInternalKeyDTOAsync(string sId, bool bPublic, bool bCheckStorage = true)
    {
        using (await AsyncLocker.Lock(_mutex))
        {
            KeyItem? item = _keys.FirstOrDefault(x => x.Id == sId);

            if ((item == null) && (bCheckStorage))
            {
                if (_keyStorage != null)
                {
                    var keyDTO = await _keyStorage.OnReadKey(sId, bPublic);

                    if (keyDTO != null)
                        return keyDTO;
                }
            }

            if (item == null)
                return null;

            if (DateTime.UtcNow > item.ExpTime)
            {
                _keys.Remove(item);
                return null;
            }

            return new RSAKeyDTO()
            {
                Id = item.Id,
                ExpTime = item.ExpTime,
                Key = bPublic ? item.PublicKey : item.PrivateKey
            };
        }
    }

    /// <summary>
    /// Callers must hold _mutex because this adds to _keys; fExpHour is already the doubled
    /// horizon, so a non-positive value gives a non-expiring key.
    /// </summary>
    private async Task<KeyItem> GenerateKeys(IEnumerable<Claim> claims, float fExpHour)
    {
        RSA rsa = RSA.Create();

        KeyItem item = new KeyItem()
        {
            Id = Guid.NewGuid().ToString(),
                ExpTime = fExpHour <= 0 ? null : DateTime.UtcNow.AddHours(fExpHour),
                PrivateKey = rsa.ExportRSAPrivateKey(),
                PublicKey = rsa.ExportRSAPublicKey(),
        };

        _keys.Add(item);

        if (_keyStorage != null)
        {
            var keyPrivate = new RSAKeyDTO()
            {
                Id = item.Id,
                ExpTime = item.ExpTime,
                Key = item.PrivateKey
            };

            var keyPublic = new RSAKeyDTO()
            {
                Id = item.Id,
                ExpTime = item.ExpTime,
                Key = item.PublicKey
            };

            // Storage receives both halves together with the claims that selected them.
            await _keyStorage.OnWriteKey(claims, keyPrivate, keyPublic);
        }

        return item;
    }
}
