/*
 * Exercises an app wired like the example over HTTP. HttpFixture builds it once per class with
 * three users whose permissions are admin, editor and user. It serves the app and logs each user
 * in for a token, which tests send as a bearer header or a PT cookie while checking status codes.
 * The controllers declared here supply role-guarded and dynamic endpoints. Two tests build their
 * own apps: one for tokens from a second issuer whose keys another server serves, one for CORS
 * headers in production and development.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Framework.Core.Acc;
using Framework.Core.Auth;
using Framework.Core.Controller;
using Framework.Core.Proj;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Framework.Core.Tests;

/// <summary>
/// byrole admits the admin role only. dyn admits admin plus the roles registered at runtime for its
/// route, which the fixture sets to editor.
/// </summary>
[ApiController]
[Route("[controller]")]
public class RolesController : ControllerBase
{
    [HttpGet("byrole")]
    [AuthorizeByRole("admin")]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    public string ByRole() => "ok";

    [HttpGet("dyn")]
    [DynamicAuthorize("admin")]
    public string Dyn() => "ok";
}

/// <summary>
/// A dynamic controller is served only under the name it is registered with; the fixture registers
/// this one as dyn-ping.
/// </summary>
[DynamicController]
[Route("[controller]")]
public class DynPingController : ControllerBase
{
    [HttpGet]
    public string Get() => "ping";
}

/// <summary>
/// Closed over int and registered as generic-int, it answers its type argument's name, Int32.
/// </summary>
[DynamicController]
public class DynGenericController<T> : ControllerBase
{
    [HttpGet]
    public string Get() => typeof(T).Name;
}

/// <summary>
/// Never registered, so its route answers 404 despite the Route attribute.
/// </summary>
[DynamicController]
[Route("[controller]")]
public class DynHiddenController : ControllerBase
{
    [HttpGet]
    public string Get() => "hidden";
}

/// <summary>One app wired as example/ is: user controller, projects, dynamic controllers, swagger.</summary>
public sealed class HttpFixture : IAsyncLifetime
{
    public WebApplication App = null!;
    public HttpClient Client = null!;
    public string AdminToken = null!, EditorToken = null!, UserToken = null!;

    public async Task InitializeAsync()
    {
        var builder = TestApp.CreateBuilder();
        var services = builder.Services;
        services.RegisterUserControllerAuth("admin");
        services.AddProject();
        services.AddDynControllers();
        services.AddSwaggerGenWithAuth("Test", "v1");
        // roles/dyn also admits editor, and the two dynamic controllers get their routes.
        DynamicAuthorizeProvider.RegisterByRole("roles/dyn", "editor");
        DynamicControllerProvider.Register<DynPingController>("dyn-ping");
        DynamicControllerProvider.Register<DynGenericController<int>>("generic-int");

        App = builder.BuildDb();
        // The second argument is each user's permission string, which the role checks read.
        App.AddUser("admin", "admin");
        App.AddUser("editor", "editor");
        App.AddUser("joe", "user");
        App.UseUserAuth();
        App.UseSwagger();
        App.MapControllers();
        Client = await App.ServeAsync();
        (AdminToken, EditorToken, UserToken) = (await App.LoginAsync("admin"), await App.LoginAsync("editor"), await App.LoginAsync("joe"));
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    /// <summary>
    /// Sends a GET with an optional bearer token and an optional Cookie header.
    /// </summary>
    public Task<HttpResponseMessage> GetAsync(string sUrl, string? sBearer = null, string? sCookie = null)
        => Client.GetAsync(sUrl, sBearer, sCookie);
}

public class HttpTests(HttpFixture fx) : IClassFixture<HttpFixture>
{
    [Fact]
    public async Task UserEndpoint_AnswersAdminTokens_AndRefusesOthers()
    {
        var res = await fx.GetAsync("/User/get?id=1", fx.AdminToken);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // Id 1 is admin, the first user added. GetProperty is case-sensitive, so the JSON must
        // keep the PascalCase property name.
        Assert.Equal("admin", JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.GetProperty("Name").GetString());
        Assert.Equal(HttpStatusCode.OK, (await fx.GetAsync("/User/get?id=1", sCookie: "PT=" + fx.AdminToken)).StatusCode);

        // For this endpoint a valid non-admin token, no token and an unreadable token all give
        // 401. On byrole, by contrast, a valid non-admin token gets 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await fx.GetAsync("/User/get?id=1", fx.UserToken)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await fx.GetAsync("/User/get?id=1")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await fx.GetAsync("/User/get?id=1", "not-a-token")).StatusCode);
    }

    [Fact]
    public async Task RoleAuthorization_PassesAllowedRoles_RefusesOthers_InAnAppWithProjects()
    {
        Assert.Equal(HttpStatusCode.OK, (await fx.GetAsync("/roles/byrole", fx.AdminToken)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await fx.GetAsync("/roles/byrole", fx.UserToken)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await fx.GetAsync("/roles/byrole")).StatusCode);

        // [DynamicAuthorize("admin")] plus the roles registered for its route
        Assert.Equal(HttpStatusCode.OK, (await fx.GetAsync("/roles/dyn", fx.AdminToken)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await fx.GetAsync("/roles/dyn", fx.EditorToken)).StatusCode);
        // A user without either role gets 401 on the dynamic check, unlike the 403 from byrole.
        Assert.Equal(HttpStatusCode.Unauthorized, (await fx.GetAsync("/roles/dyn", fx.UserToken)).StatusCode);
    }

    [Fact]
    public async Task Swagger_HasTheBearerScheme_AndItsRequirementOnProtectedOperations()
    {
        var doc = JsonDocument.Parse(await fx.Client.GetStringAsync("/swagger/v1/swagger.json")).RootElement;

        // The Bearer scheme is carried in the Authorization header.
        Assert.Equal("Authorization", doc.GetProperty("components").GetProperty("securitySchemes").GetProperty("Bearer").GetProperty("name").GetString());
        var op = doc.GetProperty("paths").GetProperty("/User/get").GetProperty("get");
        Assert.True(op.GetProperty("security")[0].TryGetProperty("Bearer", out _));
        Assert.True(op.GetProperty("responses").TryGetProperty("401", out _) && op.GetProperty("responses").TryGetProperty("403", out _));
        // The dynamic ping has no authorization, so its operation lists no security requirement.
        Assert.False(doc.GetProperty("paths").GetProperty("/dyn-ping").GetProperty("get").TryGetProperty("security", out _));
    }

    [Fact]
    public async Task DynamicControllers_ServesRegisteredOnes_AtTheirRoutes()
    {
        Assert.Equal("ping", await fx.Client.GetStringAsync("/dyn-ping"));
        Assert.Equal("Int32", await fx.Client.GetStringAsync("/generic-int"));
        Assert.Equal(HttpStatusCode.NotFound, (await fx.GetAsync("/DynHidden")).StatusCode);
    }

    [Fact]
    public async Task JwtAuthentication_SetsTheUserFromCookieOrHeader_AndFetchesForeignKeys()
    {
        // another issuer, whose public keys its key provider serves
        var foreignKeys = new KeyFactory("other");
        var keyApp = WebApplication.CreateBuilder();
        keyApp.WebHost.UseUrls("http://127.0.0.1:0");
        await using var keyServer = keyApp.Build();
        keyServer.MapGet("/keys/{id}", (string id) => foreignKeys.GetKeyDTOAsync(id));
        await keyServer.StartAsync();

        // The Production environment, with a key provider whose id matches the foreign issuer and
        // whose api points at the key server.
        var builder = TestApp.CreateBuilder("Production", ("jwt:keyProviders:0:id", "other"), ("jwt:keyProviders:0:api", keyServer.Urls.First() + "/keys"));
        await using var app = builder.BuildDb();
        app.AddUser("kim");
        app.UseUserAuth();
        app.MapGet("/me", (ClaimsPrincipal user) => user.Identity?.Name ?? "anonymous");
        var client = await app.ServeAsync();
        string sForeign = await foreignKeys.BuildTokenAsync(TestApp.Issuer, [new Claim(ClaimTypes.Name, "visitor")], 1);

        async Task<string> Me(string? sBearer, string? sCookie = null)
            => await (await client.GetAsync("/me", sBearer, sCookie)).Content.ReadAsStringAsync();
        Assert.Equal("kim", await Me(null, "PT=" + await app.LoginAsync("kim")));
        // The foreign token validates once its keys are fetched from the key server, and its name
        // claim becomes the user.
        Assert.Equal("visitor", await Me(sForeign));
        Assert.Equal("anonymous", await Me(null));
        // A token from an issuer no provider is configured for leaves the request anonymous
        // instead of failing it.
        Assert.Equal("anonymous", await Me(await new KeyFactory("unknown").BuildTokenAsync(TestApp.Issuer, [new Claim(ClaimTypes.Name, "x")], 1)));
    }

    [Fact]
    public async Task Cors_AllowsConfiguredOriginsWithCredentials_AndAnyOriginInDevelopment()
    {
        // Each call builds, serves and disposes its own app, so each environment gets its own
        // configuration.
        async Task<HttpResponseMessage> Send(string sEnvironment, string sOrigin)
        {
            var builder = TestApp.CreateBuilder(sEnvironment, ("CorsOrigins:0", "http://allowed.test"));
            builder.Services.AddCorsEx(builder.Configuration);
            var app = builder.Build();
            app.UseCorsEx(app.Environment.EnvironmentName == "Development");
            app.MapGet("/", () => "ok");
            var client = await app.ServeAsync();
            var req = new HttpRequestMessage(HttpMethod.Get, "/");
            req.Headers.Add("Origin", sOrigin);
            var res = await client.SendAsync(req);
            await app.DisposeAsync();
            return res;
        }

        var allowed = await Send("Production", "http://allowed.test");
        Assert.Equal("http://allowed.test", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", allowed.Headers.GetValues("Access-Control-Allow-Credentials").Single());
        // In production an origin not in CorsOrigins gets no Allow-Origin header. In development
        // any origin gets "*".
        Assert.False((await Send("Production", "http://other.test")).Headers.Contains("Access-Control-Allow-Origin"));
        Assert.Equal("*", (await Send("Development", "http://other.test")).Headers.GetValues("Access-Control-Allow-Origin").Single());
    }
}
