/*
 * Checks small helpers: the client address taken from forwarded headers, the controller cookie
 * helpers, the browser cookie service with and without JavaScript, simulated latency, and the
 * DateOnly JSON converter. The cookie test builds a bare app with only components and the cookie
 * service, and TestApp.Scope supplies the request cookies it reads. A minimal IJSRuntime then
 * answers fixed document.cookie text.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using Framework.Core.Controller;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Xunit;

namespace Framework.Core.Tests;

public class UtilsTests
{
    [Fact]
    public void ControllerUtils_TrustsForwardedForOnlyFromLoopback_AndSetsAndReadsCookies()
    {
        var ctx = new DefaultHttpContext();
        // With a loopback peer the last X-Forwarded-For entry is taken; from any other peer the
        // header is ignored and the connection address is returned.
        ctx.Request.Headers["X-Forwarded-For"] = "198.51.100.1, 198.51.100.2";
        ctx.Connection.RemoteIpAddress = IPAddress.Loopback;
        Assert.Equal("198.51.100.2", ctx.GetRemoteIPAddress());
        ctx.Connection.RemoteIpAddress = IPAddress.Parse("198.51.100.7");
        Assert.Equal("198.51.100.7", ctx.GetRemoteIPAddress());
        ctx.Connection.RemoteIpAddress = IPAddress.Parse("2001:db8::7");
        Assert.Equal("2001:db8::7", ctx.GetRemoteIPAddress());

        // The controller gets ctx, so SetCookie writes its Set-Cookie header and GetCookie reads
        // its request cookies.
        var ctrl = new RolesController { ControllerContext = new ControllerContext { HttpContext = ctx } };
        ctrl.SetCookie("k", "v", 10);
        string sSetCookie = ctx.Response.Headers.SetCookie.ToString();
        // The written cookie carries an expiry and the HttpOnly flag.
        Assert.StartsWith("k=v; expires=", sSetCookie);
        Assert.EndsWith("httponly", sSetCookie);
        ctx.Request.Headers.Cookie = "k=v2";
        Assert.Equal("v2", ctrl.GetCookie("k"));
    }

    [Fact]
    public async Task BrowserCookie_SetsReadsTypesAndRemoves_AndReadsRequestCookiesWhereJsIsMissing()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddBrowserCookie();
        await using var app = builder.Build();
        // A plain scope has no JS runtime, so the service reads the Cookie header this scope's
        // request carries.
        await using var scope = app.Scope(("PROJ", "42"), ("name", "ann"));
        var cookies = scope.Cookies();

        Assert.Equal([("PROJ", "42"), ("name", "ann")], await cookies.GetAllAsync());
        Assert.Equal(42, await cookies.GetValueAsync<int>("PROJ"));
        // A value that does not parse as int reads as 0.
        Assert.Equal(0, await cookies.GetValueAsync<int>("name"));
        await cookies.SetValueAsync("n", 7, 10);
        Assert.Equal(7, await cookies.GetValueAsync<int>("n"));
        // Null is stored as an empty string, not removed.
        await cookies.SetValueAsync("empty", null);
        Assert.Equal("", await cookies.GetStringAsync("empty"));
        await cookies.RemoveAsync("n");
        Assert.False(await cookies.HasValueAsync("n"));

        // document.cookie names a cookie twice when two paths hold it: the first, most specific, is read
        var services = new ServiceCollection();
        services.AddBrowserCookie();
        services.AddSingleton<IJSRuntime>(new DocumentCookies("a=1; a=2"));
        Assert.Equal("1", await services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IBrowserCookie>().GetStringAsync("a"));
    }

    /// <summary>A browser whose document.cookie holds the given text.</summary>
    class DocumentCookies(string sCookies) : IJSRuntime
    {
        /// <summary>
        /// Returns the cookie text for every call, whatever the identifier; the cast only succeeds
        /// when TValue is string.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => ValueTask.FromResult((TValue)(object)sCookies);
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<TValue>(identifier, args);
    }

    [Fact]
    public async Task SimulatedLatency_DelaysRequestsAndServiceCalls_WithinTheRange()
    {
        await using var app = TestApp.CreateBuilder().Build();
        app.UseSimulatedLatency(200, 250);
        app.MapGet("/", () => "ok");
        var client = await app.ServeAsync();
        // An untimed first request, so the timed one below measures only the added delay.
        await client.GetStringAsync("/");

        var sw = Stopwatch.StartNew();
        await client.GetStringAsync("/");
        // The bounds are wider than the configured 200 to 250 ms to absorb timer and scheduling
        // jitter.
        Assert.InRange(sw.ElapsedMilliseconds, 100, 5000);
        sw.Restart();
        // The same delay applies to direct service calls through SimulatedLatency.Wait.
        await SimulatedLatency.Wait();
        Assert.InRange(sw.ElapsedMilliseconds, 100, 5000);
    }

    [Fact]
    public void DateOnlyConverter_ReadsBackWhatItWrites()
    {
        // Fixes the culture, so formatting does not depend on the machine running the test.
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        var options = new JsonSerializerOptions { Converters = { new DateOnlyConverter("dd.MM.yyyy") } };

        string sJson = JsonSerializer.Serialize(new DateOnly(2024, 3, 5), options);
        Assert.Equal("\"05.03.2024\"", sJson);
        Assert.Equal(new DateOnly(2024, 3, 5), JsonSerializer.Deserialize<DateOnly>(sJson, options));
        // With no format given, the converter writes ISO year-month-day.
        Assert.Equal("\"2024-03-05\"", JsonSerializer.Serialize(new DateOnly(2024, 3, 5), new JsonSerializerOptions { Converters = { new DateOnlyConverter() } }));
    }
}
