/*
 * Drives the user service end to end over a test app with a database. Each test builds a fresh
 * app, adds users and opens a scope, then registers, logs in, logs out, initializes from cookies,
 * edits, reads or deletes through the services of that scope. It checks the stored rows, the PT
 * and RT cookies, the Current user and the authentication state. Refusals are expected as
 * RestException, whose Errors keys name the offending field.
 */
using System.Security.Cryptography;
using System.Text;
using Framework.Core.Acc;
using Framework.Core.Auth;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Framework.Core.Tests;

public class AccountTests
{
    [Fact]
    public async Task Register_StoresSha256Password_AndRefusesEmptyOrTakenName()
    {
        var app = TestApp.CreateBuilder().BuildDb();
        await using var scope = app.Scope();
        var users = scope.Users();

        var dto = await users.RegisterAsync("ann", "secret");

        var row = await users.GetUserModelAsync(dto.Id);
        // The stored password is the Base64 of SHA-256 over the UTF-16LE bytes (Encoding.Unicode)
        // of the plain text, so a hash built from UTF-8 bytes would not match.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.Unicode.GetBytes("secret"))), row!.Password);
        // Registering also logs the new user in, as Current shows.
        Assert.Equal("ann", users.Current?.Name);
        await Assert.ThrowsAsync<RestException>(() => users.RegisterAsync("", "x"));
        var e = await Assert.ThrowsAsync<RestException>(() => users.RegisterAsync("ann", "other"));
        // The collection expression compares the whole key list, so a taken name must yield errors
        // keyed by Name and nothing else.
        Assert.Equal(["Name"], e.Errors!.Keys);
    }

    [Fact]
    public async Task Login_SetsTokenCookiesAndCurrent_LogoutClearsThem()
    {
        var app = TestApp.CreateBuilder().BuildDb();
        // Users added this way are logged in with the password "pw" throughout these tests.
        app.AddUser("bob");
        await using var scope = app.Scope();
        var users = scope.Users();
        var cookies = scope.Cookies();

        await users.LoginAsync("bob", "pw");
        Assert.Equal("bob", users.Current?.Name);
        Assert.NotNull(await cookies.GetStringAsync("PT"));
        Assert.NotNull(await cookies.GetStringAsync("RT"));

        // Logout must clear both cookies as well as Current, not only the in-memory user.
        await users.LogoutAsync();
        Assert.Null(users.Current);
        Assert.Null(await cookies.GetStringAsync("PT"));
        Assert.Null(await cookies.GetStringAsync("RT"));
    }

    [Fact]
    public async Task Login_RefusesWrongPasswordUnknownOrEmptyName()
    {
        var app = TestApp.CreateBuilder().BuildDb();
        app.AddUser("bob");
        await using var scope = app.Scope();
        var users = scope.Users();

        // A known name with a wrong or empty password is keyed by Password, and an unknown or
        // empty name by Name. In none of these cases is Current set or a PT cookie written.
        Assert.Equal(["Password"], (await Assert.ThrowsAsync<RestException>(() => users.LoginAsync("bob", "wrong"))).Errors!.Keys);
        Assert.Equal(["Password"], (await Assert.ThrowsAsync<RestException>(() => users.LoginAsync("bob", ""))).Errors!.Keys);
        Assert.Equal(["Name"], (await Assert.ThrowsAsync<RestException>(() => users.LoginAsync("nobody", "pw"))).Errors!.Keys);
        Assert.Equal(["Name"], (await Assert.ThrowsAsync<RestException>(() => users.LoginAsync("", "pw"))).Errors!.Keys);
        Assert.Null(users.Current);
        Assert.Null(await scope.Cookies().GetStringAsync("PT"));
    }

    [Fact]
    public async Task Initialize_RestoresFromPt_AndRefreshesABadPtWithTheRt()
    {
        var app = TestApp.CreateBuilder().BuildDb();
        app.AddUser("cat");
        string sPT, sRT;
        // This first scope only logs in to capture the two cookie values. Each later scope starts
        // with just the cookies passed to Scope, so no Current user carries over.
        await using (var scope = app.Scope())
        {
            await scope.Users().LoginAsync("cat", "pw");
            (sPT, sRT) = ((await scope.Cookies().GetStringAsync("PT"))!, (await scope.Cookies().GetStringAsync("RT"))!);
        }

        await using (var scope = app.Scope(("PT", sPT)))
        {
            // With empty arguments, InitializeAsync restores Current from the PT cookie alone.
            await scope.Users().InitializeAsync("", "");
            Assert.Equal("cat", scope.Users().Current?.Name);
        }

        await using (var scope = app.Scope(("PT", "garbage"), ("RT", sRT)))
        {
            // Here the PT cannot be read, so initialization falls back to the RT and sets Current.
            // It also writes a new PT, which the key factory must validate for TestApp.Issuer as
            // cat's and not expired.
            await scope.Users().InitializeAsync("", "");
            Assert.Equal("cat", scope.Users().Current?.Name);
            var sNewPT = await scope.Cookies().GetStringAsync("PT");
            var (principal, bExpired) = await app.Services.GetRequiredService<IKeyFactory>().ValidateAsync(sNewPT!, TestApp.Issuer);
            Assert.Equal("cat", principal?.Identity?.Name);
            Assert.False(bExpired);
        }
    }

    [Fact]
    public async Task Edit_ChangesNamePasswordEmail_AndStoresThePicturePublic()
    {
        var app = TestApp.CreateBuilder().BuildDb();
        app.AddUser("dan");
        await using var scope = app.Scope();
        var users = scope.Users();
        await users.LoginAsync("dan", "pw");
        byte[] png = TestApp.Png(4, 2);

        // The data URL in PictureUrl is decoded and saved under usr/ in the web root. The row
        // keeps only that relative path, which is why combining it with WebRootPath reads back the
        // same PNG bytes.
        await users.EditAsync(new UserDTO {
            Id = users.Current!.Id, Name = "dan2", Password = "new", Email = "dan@example.org",
            PictureUrl = "data:image/png;base64," + Convert.ToBase64String(png)
        });

        var row = (await users.GetUserModelAsync(users.Current.Id))!;
        Assert.Equal(("dan2", UserEx.EncryptPassword("new"), "dan@example.org"), (row.Name, row.Password, row.Email));
        Assert.StartsWith("usr/", row.PictureUrl);
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(app.Environment.WebRootPath, row.PictureUrl!)));
        Assert.Equal("dan2", users.Current?.Name);
        // a user as read back carries no password, and editing it keeps the stored one
        var read = (await users.GetUserAsync(row.Id))!;
        read.Email = "dan2@example.org";
        await users.EditAsync(read);
        Assert.Equal(UserEx.EncryptPassword("new"), (await users.GetUserModelAsync(row.Id))!.Password);
        // An empty name throws, and so does an id that has no row; only dan exists here.
        await Assert.ThrowsAsync<RestException>(() => users.EditAsync(new UserDTO { Id = row.Id, Name = "" }));
        await Assert.ThrowsAsync<RestException>(() => users.EditAsync(new UserDTO { Id = 999, Name = "x" }));
    }

    [Fact]
    public async Task ReadAndDelete_RemovesRows_AndDeletingTheCurrentUserLogsOut()
    {
        var app = TestApp.CreateBuilder().BuildDb();
        app.AddUser("eve");
        app.AddUser("fay");
        await using var scope = app.Scope();
        var users = scope.Users();
        await users.LoginAsync("eve", "pw");

        var all = await users.GetUsersAsync();
        // Order() makes the check independent of the order in which GetUsersAsync returns rows.
        Assert.Equal(["eve", "fay"], all.Select(x => x.Name).Order());
        int nFay = all.Single(x => x.Name == "fay").Id;
        Assert.Equal("fay", (await users.GetUserAsync(nFay))?.Name);

        // Deleting another user leaves the login untouched.
        await users.DeleteAsync(nFay);
        Assert.Null(await users.GetUserAsync(nFay));
        Assert.Equal("eve", users.Current?.Name);

        // Deleting the logged-in user clears Current, and with both users gone the list is empty.
        await users.DeleteAsync(users.Current!.Id);
        Assert.Null(users.Current);
        Assert.Empty(await users.GetUsersAsync());
    }

    [Fact]
    public async Task AuthState_HasNameAndRolesWhileLoggedIn_AnonymousAfterLogout()
    {
        var app = TestApp.CreateBuilder().BuildDb();
        // The second argument is the permission string; here it holds two comma-separated roles
        // with a space after the comma.
        app.AddUser("gil", "admin, editor");
        await using var scope = app.Scope();
        var users = scope.Users();
        var auth = scope.ServiceProvider.GetRequiredService<AuthenticationStateProvider>();
        await users.LoginAsync("gil", "pw");

        var user = (await auth.GetAuthenticationStateAsync()).User;
        Assert.Equal("gil", user.Identity?.Name);
        // IsInRole compares role values exactly, so this passing means the space after the comma
        // does not end up in the editor role.
        Assert.True(user.IsInRole("admin") && user.IsInRole("editor"));

        await users.LogoutAsync();
        // After logout the identity still exists but is not authenticated, so the nullable result
        // is false, not null.
        Assert.False((await auth.GetAuthenticationStateAsync()).User.Identity?.IsAuthenticated);
    }
}
