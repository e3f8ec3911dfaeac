/*
 * Sets up the shared test environment: one SQLite context with its registered tables, and helpers
 * that build, seed, start and probe apps. CreateBuilder gives each app its own temporary content
 * root, database file, storage folder and fixed jwt settings, and registers data, storage,
 * components and user auth. Tests then build the app plainly, build it with BuildDb, or start it
 * with ServeAsync. Scope fakes a request inside a service scope, so services that read the HTTP
 * context, cookies or the login work without a real request.
 */
using Framework.Core.Acc;
using Framework.Core.DB;
using Framework.Core.Localization;
using Framework.Core.Proj;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Xunit;

// The table, controller and authorization registries are process-wide: tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Framework.Core.Tests;

// The one test database; its tables are registered before any context builds the (cached) model
[DynamicDbTable(typeof(Note))]
public class TestDb(DbContextOptions<TestDb> options) : DynamicDbContext(options)
{
    /// <summary>
    /// Static constructor, so the registrations happen before the first TestDb instance exists; the
    /// Tags registration also brings one seed row.
    /// </summary>
    static TestDb()
    {
        DynamicDbTableProvider.Register<Acc.User>();
        DynamicDbTableProvider.Register<Project>();
        DynamicDbTableProvider.Register("Tags", new Tag { Id = 1, Name = "seeded" });
    }
}

public class Note
{
    public int Id { get; set; }
    public LngString? Title { get; set; }
}

public class Tag
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>Builds apps the way an app's Program.cs joins the library: SQLite, files in a temporary folder.</summary>
public static class TestApp
{
    public const string Issuer = "test-issuer";

    /// <summary>
    /// Each call creates a new temporary folder, so apps built by different tests share no database
    /// or files.
    /// </summary>
    public static WebApplicationBuilder CreateBuilder(string sEnvironment = "Production", params (string Key, string? Value)[] settings)
    {
        string sDir = Directory.CreateTempSubdirectory("fwcore-").FullName;
        Directory.CreateDirectory(Path.Combine(sDir, "wwwroot"));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions {
            ApplicationName = typeof(TestApp).Assembly.GetName().Name,
            ContentRootPath = sDir,
            EnvironmentName = sEnvironment
        });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> {
            ["jwt:issuer"] = Issuer,
            ["jwt:expire"] = "1",
            ["jwt:revokeTTL"] = "7",
            ["StorageFolder"] = Path.Combine(sDir, "Data"),
        }.Concat(settings.Select(x => KeyValuePair.Create(x.Key, x.Value))));
        // Port 0 lets the OS pick a free port; ServeAsync reads the bound address from app.Urls
        // once the app has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Removes the default log providers, so the app writes no console or debug logs.
        builder.Logging.ClearProviders();

        var services = builder.Services;
        services.AddDbContext<TestDb>(o => o.UseSqlite($"Data Source={Path.Combine(sDir, "test.db")}"));
        services.AddDbRepo<TestDb>();
        services.AddFileStorage();
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddUserAuth(builder.Configuration, true);
        return builder;
    }

    /// <summary>Builds the app and creates its database.</summary>
    public static WebApplication BuildDb(this WebApplicationBuilder builder)
    {
        var app = builder.Build();
        app.Services.SeedDb<TestDb>(_ => { });
        return app;
    }

    /// <summary>Starts the app on 127.0.0.1 at a free port.</summary>
    public static async Task<HttpClient> ServeAsync(this WebApplication app)
    {
        await app.StartAsync();
        // The client is made after StartAsync because only then does Urls hold the actual bound
        // port.
        return new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
    }

    public static async Task<HttpResponseMessage> GetAsync(this HttpClient client, string sUrl, string? sBearer, string? sCookie = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, sUrl);
        if (sBearer != null)
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sBearer);
        if (sCookie != null)
            req.Headers.Add("Cookie", sCookie);
        return await client.SendAsync(req);
    }

    /// <summary>
    /// Every seeded user gets the password pw, encrypted through UserEx.EncryptPassword; the logins
    /// in these tests pass pw.
    /// </summary>
    public static void AddUser(this WebApplication app, string sName, string? sPermissions = null)
        => app.Services.SeedDb<TestDb>(db => db.Add(new Acc.User { Name = sName, Password = UserEx.EncryptPassword("pw"), Permissions = sPermissions }));

    /// <summary>A service scope with a request that carries the given cookies, as a page or a call has.</summary>
    public static AsyncServiceScope Scope(this WebApplication app, params (string Key, string Value)[] cookies)
    {
        var scope = app.Services.CreateAsyncScope();
        // The fake request has a fixed scheme and host, and its RequestServices points at the
        // scope, so code using it gets the scoped services.
        var ctx = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        ctx.Request.Scheme = "http";
        ctx.Request.Host = new HostString("127.0.0.1", 5100);
        if (cookies.Length > 0)
            ctx.Request.Headers.Cookie = string.Join("; ", cookies.Select(x => $"{x.Key}={x.Value}"));
        // Set on the accessor so services resolved later in this scope see this request and its
        // cookies.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = ctx;
        return scope;
    }

    public static IUserService<Acc.User, UserDTO> Users(this AsyncServiceScope scope)
        => scope.ServiceProvider.GetRequiredService<IUserService<Acc.User, UserDTO>>();

    public static IBrowserCookie Cookies(this AsyncServiceScope scope)
        => scope.ServiceProvider.GetRequiredService<IBrowserCookie>();

    /// <summary>Logs the user in and answers the PT token the login set.</summary>
    public static async Task<string> LoginAsync(this WebApplication app, string sName)
    {
        await using var scope = app.Scope();
        await scope.Users().LoginAsync(sName, "pw");
        return (await scope.Cookies().GetStringAsync("PT"))!;
    }

    public static byte[] Png(int nWidth, int nHeight)
    {
        using var bmp = new SKBitmap(nWidth, nHeight);
        // Encodes a blank bitmap at full quality, for tests that need a valid PNG of a given size.
        using var data = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
