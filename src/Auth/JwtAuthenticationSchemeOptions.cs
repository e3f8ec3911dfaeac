using System.Collections.Generic;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components;

namespace Framework.Core.Auth;

/// <summary>
/// Id matches the key source id taken from the token; Api is the base URL to which the key id is
/// appended.
/// </summary>
public class KeyProviderItem
{
    public string Id { get; set; } = null;
    public string Api { get; set; } = null;
}

// Jwt Authentication Scheme Options
public class JwtAuthenticationSchemeOptions : AuthenticationSchemeOptions
{
    /// <summary>
    /// May be null when not configured; it is passed to validation as is.
    /// </summary>
    public string Audience { get; set; }
    
    /// <summary>Issuer ids and api to acquire a RSA Public key for token signature validation</summary>
    public List<KeyProviderItem> KeyIssuersApi { get; } = new();
}
