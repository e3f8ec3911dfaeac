using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Framework.Core.Auth;

public static class JwtAuthenticationHandlerEx
{
    // Authentication scheme
    public const string AuthType = "Jwt";
    
    // Jwt issuer config section
    public const string JwtIssuerId = "jwt:issuer";
    public const string JwtAudienceId = "jwt:audience";
    public const string JwtKeyPrefixId = "jwt:keyPrefix";
    public const string JwtKeyProvidersId = "jwt:keyProviders";
    public const string JwtRevokeTTLDaysId = "jwt:revokeTTL";
    
    // Sub section ids
    public const string JwtKeyProvidersIdId = "id";
    public const string JwtKeyProvidersApiId = "api";

    /// <summary>Configure Jwt authentication</summary>
    /// <param name="sIssuer">Token issuer (mandatory but fix by Authority)</param>
    /// <param name="keyIssuersApi">list of Issuer provider</param>
    /// <param name="sAudience">audience</param>
    /// <param name="sKeyPrefix">Token prefix</param>
    /// <param name="nRevokeTTLDays">How many days duration the revocation service must stay alive before deleting revocated token List.
    ///                              By default -1 is "keep forever"</param>
    public static void AddJwtAuthentication(this IServiceCollection services, string sIssuer, System.Collections.Generic.IEnumerable<KeyProviderItem> keyIssuersApi, 
                                            string sAudience = null, string sKeyPrefix = null, int nRevokeTTLDays = -1)
    {
        // KeyFactory delegate have to complete keyFactory initialisation with keystore of needed
        services.AddSingleton<IKeyFactory>(obj =>
        {
            // Storage may be absent; KeyFactory receives null then.
            var keyStore = obj.GetService<IKeyStorage>();
            return new KeyFactory(sKeyPrefix, keyStore, nRevokeTTLDays);
        });

        // Token provider mechanism
        services.AddScoped<ICurTokenProvider>(_ => new CurTokenProvider());

        // Default Authentication mechanism by JwtToken mecanism
        services.AddAuthentication(AuthType)
                .AddScheme<JwtAuthenticationSchemeOptions, JwtAuthenticationHandler>(AuthType, obj => {
                    obj.ClaimsIssuer = sIssuer;
                    obj.Audience = sAudience;
                    if (keyIssuersApi != null) obj.KeyIssuersApi.AddRange(keyIssuersApi);
                });

        // Resolves the handler from the container; this returns null unless the handler type is
        // itself registered there.
        services.AddScoped<IJwtTokenValidator>(obj => obj.GetService<JwtAuthenticationHandler>());
    }

    /// <summary>Configure Jwt authentication from configuration</summary>
    public static void AddJwtAuthentication(this IServiceCollection services, IConfiguration config)
    {
        // Issuer
        var sIssuer = config[JwtIssuerId];
        // Audience
        var sAudience = config[JwtAudienceId];
        // KeyPrefix
        var sKeyPrefix = config[JwtKeyPrefixId];
        // RevokeTTLDays
        var sRevokeTTLDays = config[JwtRevokeTTLDaysId];
        // A non-numeric value throws at startup; an empty value means -1, keep revoked tokens
        // forever.
        int nRevokeTTLDays = !string.IsNullOrEmpty(sRevokeTTLDays) ? int.Parse(sRevokeTTLDays) : -1;
        
        // Request key issuers api
        var keyIssuersApi = new System.Collections.Generic.List<KeyProviderItem>();
        // Reads indexed entries jwt:keyProviders:0:id, :1:id and so on until the first missing or
        // empty id, so a gap stops the list.
        for (int i = 0; ; i++)
        {
            string sSection = $"{JwtKeyProvidersId}:{i}:";
            string sId = config[$"{sSection}{JwtKeyProvidersIdId}"];
            if (string.IsNullOrEmpty(sId)) break;
            string sApi = config[$"{sSection}{JwtKeyProvidersApiId}"];
            // An id without an api is a configuration error and stops startup.
            System.ArgumentNullException.ThrowIfNull(sApi, "sVal");

            keyIssuersApi.Add(new KeyProviderItem { Id = sId!, Api = sApi! });
        }
        
        // JWT Authentication
        AddJwtAuthentication(services, sIssuer, keyIssuersApi, sAudience, sKeyPrefix, nRevokeTTLDays);
    }
}
