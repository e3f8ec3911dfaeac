/*
 * Exercises the token service: tokens built from one fixed claim set are validated for name, role,
 * lifetime and issuer, and refresh tokens are exchanged and rotated. Tokens from another key
 * factory, or with an altered signature, must be refused. The first test resolves the factory from
 * a built test app, and the second constructs one directly, so both a registered and a bare
 * instance are covered.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Framework.Core.Auth;
using Framework.Core.Utils;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Framework.Core.Tests;

public class JwtTests
{
    /// <summary>
    /// Identifier, name and role claims shared by every token here; validation is checked through
    /// Identity.Name and IsInRole, which read these claims.
    /// </summary>
    static readonly Claim[] Claims = [new(ClaimTypes.NameIdentifier, "7"), new(ClaimTypes.Name, "hal"), new(ClaimTypes.Role, "admin")];

    [Fact]
    public async Task Tokens_Validate_RefreshTokensWorkOnce_ForeignTokensFail()
    {
        // Built but never started: only the container configured by TestApp, with its issuer
        // setting, is needed.
        var keys = TestApp.CreateBuilder().Build().Services.GetRequiredService<IKeyFactory>();

        string sHourToken = await keys.BuildTokenAsync(TestApp.Issuer, Claims, 1);
        var (principal, bExpired) = await keys.ValidateAsync(sHourToken, TestApp.Issuer);
        Assert.Equal("hal", principal?.Identity?.Name);
        // it lasts the hour asked for
        Assert.InRange(new JwtSecurityTokenHandler().ReadJwtToken(sHourToken).ValidTo, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
        Assert.True(principal!.IsInRole("admin"));
        Assert.False(bExpired);

        // no expiry
        (principal, bExpired) = await keys.ValidateAsync(await keys.BuildTokenAsync(TestApp.Issuer, Claims, 0), TestApp.Issuer);
        Assert.Equal("hal", principal?.Identity?.Name);
        Assert.False(bExpired);

        // Refresh tokens work once. The first exchange yields an access token and a new refresh
        // token, replaying the old one throws, and the replacement still works.
        string sRefresh = await keys.BuildRefreshTokenAsync(TestApp.Issuer, Claims, "127.0.0.1", 1);
        var (sToken, sNewRefresh) = await keys.RefreshTokenAsync(sRefresh, "127.0.0.1");
        Assert.Equal("hal", (await keys.ValidateAsync(sToken!, TestApp.Issuer)).principal?.Identity?.Name);
        await Assert.ThrowsAsync<RestException>(() => keys.RefreshTokenAsync(sRefresh, "127.0.0.1"));
        Assert.NotNull((await keys.RefreshTokenAsync(sNewRefresh, "127.0.0.1")).sToken);

        // A token from a separately constructed factory gives a null principal here, even though
        // its issuer and claims match.
        string sForeign = await new KeyFactory().BuildTokenAsync(TestApp.Issuer, Claims, 1);
        Assert.Null((await keys.ValidateAsync(sForeign, TestApp.Issuer)).principal);
    }

    [Fact]
    public async Task Validate_RefusesOtherIssuersAndTamperedTokens_RefreshRefusesUnknownTokens()
    {
        var keys = new KeyFactory(nRefreshTTLDays: 1);
        string sToken = await keys.BuildTokenAsync(TestApp.Issuer, Claims, 1);

        Assert.Null((await keys.ValidateAsync(sToken, "another issuer")).principal);
        // The last characters of a compact JWT belong to its signature part, so changing four of
        // them must make validation return no principal.
        Assert.Null((await keys.ValidateAsync(sToken[..^4] + "AAAA", TestApp.Issuer)).principal);
        // without the signature check the claims are read, and the issuer is still checked
        Assert.Equal("hal", (await keys.ValidateAsync(sToken, TestApp.Issuer, bValidateSigningKey: false)).principal?.Identity?.Name);
        Assert.Null((await keys.ValidateAsync(sToken, "another issuer", bValidateSigningKey: false)).principal);

        await Assert.ThrowsAsync<RestException>(() => keys.RefreshTokenAsync("unknown", "127.0.0.1"));
        await Assert.ThrowsAsync<RestException>(() => keys.RefreshTokenAsync(null, "127.0.0.1"));
    }
}
