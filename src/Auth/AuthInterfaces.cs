/*
 * Declares the JWT contracts: RSA key storage, token validation, a key factory that builds,
 * refreshes and validates signed tokens, and providers of the current token. Keys move as
 * RSAKeyDTO values, and a bool chooses between public and private keys.
 */
#region using

using System;
using System.Collections.Generic;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.Threading.Tasks;

#endregion

namespace Framework.Core.Auth;

public interface IKeyStorage{
  Task<RSAKeyDTO?>        OnReadKey(string    sId,    bool                   bPublic);
  Task<RSAKeyDTO?>        OnFindKey(IEnumerable<Claim> claims, DateTime? expTime, bool bPublic);
  Task  OnWriteKey(IEnumerable<Claim>  claims, RSAKeyDTO      keyPrivate, RSAKeyDTO keyPublic);
  Task  OnRemoveKey(string sId);
}

public interface IJwtTokenValidator{
  Task<(ClaimsPrincipal, bool)> ValidateToken(string sToken);
}

public interface IKeyFactory{
  int RefreshTTLDays{ get; }
  Task RegisterPublicKeyAsync(RSAKeyDTO key);

  Task<RsaSecurityKey> GetKeyAsync(string sId, bool bCheckStorage = true);
  Task<RSAKeyDTO>      GetKeyDTOAsync(string sId);

  Task<string> BuildTokenAsync(string sIssuer, IEnumerable<Claim> claims, float fExpHour, string? sAudience = null);
  Task<string> BuildRefreshTokenAsync(string sIssuer, IEnumerable<Claim> claims, string sReqIP, float fTokenExpHour);
  /// <summary>
  /// Both parts of the returned tuple are nullable, so callers must handle a missing token or a
  /// missing refresh token.
  /// </summary>
  Task<(string? sToken, string? sRefreshToken)> RefreshTokenAsync(string sRefreshToken, string sReqIP);
  /// <summary>
  /// onKeyResolver is optional. It maps two strings to a key DTO. The result pairs the principal
  /// with whether the token had expired.
  /// </summary>
  Task<(ClaimsPrincipal? principal, bool bExpired)> ValidateAsync(string sToken, string sIssuer, string? sAudience = null, Func<string, string, Task<RSAKeyDTO>>? onKeyResolver = null, bool bValidateSigningKey = true);
}

public interface ITokenProvider{
  Task<string?> GetCurrentToken();
}

/// <summary>
/// Extends ITokenProvider with a setter for the current token.
/// </summary>
public interface ICurTokenProvider : ITokenProvider{
  void SetCurrentToken(string sToken);
}
