/*
 * Starts an app with unchanged JSON property names and a set of endpoints, then drives it through
 * RestUtil and RestClient. Each endpoint gives the client something checkable: changed items, a
 * session cookie, a cookie-guarded resource, a route that always answers 401, a slow call and a
 * JSON error body. xUnit makes a new class instance per test, so InitializeAsync and DisposeAsync
 * wrap each test and _deleted starts empty.
 */
using Framework.Core.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Framework.Core.Tests;

public class RestTests : IAsyncLifetime
{
    public class Item
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    WebApplication _app = null!;
    string _sUrl = null!;
    /// <summary>
    /// Ids received by the DELETE endpoint, read back by the first test.
    /// </summary>
    readonly List<int> _deleted = new();

    public async Task InitializeAsync()
    {
        var builder = TestApp.CreateBuilder();
        // Keeps property names as declared, so Item serializes without camel-casing.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        _app = builder.Build();
        _app.MapGet("/items/{id}", (int id) => new Item { Id = id, Name = "item" + id });
        _app.MapPost("/items", (Item x) => new Item { Id = x.Id + 1, Name = x.Name });
        _app.MapPut("/items", (Item x) => new Item { Id = x.Id, Name = x.Name + "!" });
        _app.MapDelete("/items/{id}", (int id) => _deleted.Add(id));
        // answers the session cookie it got, and gives one where there is none
        _app.MapGet("/sid", (HttpContext ctx) => {
            string? sSid = ctx.Request.Cookies["sid"];
            if (sSid == null)
                ctx.Response.Cookies.Append("sid", Guid.NewGuid().ToString("N"), new CookieOptions { Expires = DateTimeOffset.UtcNow.AddHours(1) });
            return new Item { Name = sSid ?? "" };
        });
        // Succeeds only when the token cookie equals "good"; otherwise it answers 401, which
        // drives the refresh retry below.
        _app.MapGet("/secure", (HttpContext ctx) => ctx.Request.Cookies["token"] == "good" ? Results.Ok(new Item { Name = "secret" }) : Results.Unauthorized());
        _app.MapGet("/locked", () => Results.Unauthorized());
        _app.MapGet("/slow", (CancellationToken ct) => Task.Delay(5000, ct));
        _app.MapGet("/fail", () => Results.Json(new RestExceptionDTO("Name", "bad"), statusCode: 400));
        // The base URL loses its trailing slash, since every path passed below starts with one.
        _sUrl = (await _app.ServeAsync()).BaseAddress!.ToString().TrimEnd('/');
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    [Fact]
    public async Task RestUtil_SendsAndReadsJson_WithEachVerb()
    {
        using var rest = new RestUtil(_sUrl);
        Assert.Equal("item5", (await rest.GetAsync<Item>("/items", 5)).Name);
        Assert.Equal(8, (await rest.PostAsync<Item>("/items", new Item { Id = 7 })).Id);
        Assert.Equal("x!", (await rest.PutAsync<Item>("/items", new Item { Name = "x" })).Name);
        await rest.DeleteAsync("/items", 3);
        Assert.Equal([3], _deleted);
        // GET and DELETE carry no body
        using var client = new RestClient(_sUrl);
        // A body on a GET makes the call throw a plain Exception.
        await Assert.ThrowsAsync<Exception>(() => client.SendStringAsync("/items", RestMode.Get, new Item(), true, CancellationToken.None));
        // an aborted request leaves the client usable
        var slow = client.GetAsync<Item>("/slow");
        await client.Abort();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => slow);
        Assert.Equal("item6", (await client.GetAsync<Item>("/items", 6)).Name);
    }

    [Fact]
    public async Task RestUtil_SingleModeSharesOneClientAndItsCookies_MultiModeGivesEachCallItsOwn()
    {
        using var single = new RestUtil(_sUrl) { IsMultiMode = false };
        // The shared client keeps the cookie from the first call and sends it on the second; in
        // multi mode each call starts with no cookies, so both answers are empty.
        Assert.Equal("", (await single.GetAsync<Item>("/sid")).Name);
        Assert.NotEqual("", (await single.GetAsync<Item>("/sid")).Name);

        using var multi = new RestUtil(_sUrl);
        Assert.Equal("", (await multi.GetAsync<Item>("/sid")).Name);
        Assert.Equal("", (await multi.GetAsync<Item>("/sid")).Name);
    }

    [Fact]
    public async Task RestClient_SyncsBrowserCookies_RefreshesOnceOn401_AndMakesErrorBodiesRestExceptions()
    {
        await using var scope = _app.Scope();
        var cookies = scope.Cookies();
        int nRefresh = 0;
        using var rest = new RestUtil(_sUrl) {
            OnCookiesHandler = () => cookies,
            OnRefreshTokenHandler = async _ => {
                nRefresh++;
                await cookies.SetValueAsync("token", "good");
                return true;
            }
        };

        await rest.GetAsync<Item>("/sid");
        string? sSid = await cookies.GetStringAsync("sid");
        Assert.NotNull(sSid);
        Assert.Equal(sSid, (await rest.GetAsync<Item>("/sid")).Name);

        Assert.Equal("secret", (await rest.GetAsync<Item>("/secure")).Name);
        Assert.Equal(1, nRefresh);
        // The locked route answers 401 even after a refresh, so the one retry fails and surfaces
        // as a RestException after one more handler call.
        await Assert.ThrowsAsync<RestException>(() => rest.GetAsync<Item>("/locked"));
        Assert.Equal(2, nRefresh);

        var e = await Assert.ThrowsAsync<RestException>(() => rest.GetAsync<Item>("/fail"));
        // The 400 JSON body becomes the exception's Errors, keyed by field name.
        Assert.Equal(["bad"], e.Errors!["Name"]);
    }
}
