/*
 * Covers the project service and project-scoped authorization against a SQLite test database. Each
 * test seeds users and logs one in inside a scope whose request carries cookies, then works
 * through that scope's services. The current project lives in the scope's cookie service, and the
 * user's permission string lives in the database. The last test checks the static
 * permission-string helpers directly.
 */
using System.Security.Claims;
using Framework.Core.Proj;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Framework.Core.Tests;

public class ProjectTests
{
    /// <summary>
    /// Each call gets its own temporary folder and database from TestApp, plus the project
    /// services.
    /// </summary>
    static WebApplicationBuilder Builder()
    {
        var builder = TestApp.CreateBuilder();
        builder.Services.AddProject();
        return builder;
    }

    [Fact]
    public async Task Projects_GiveTheOwnerItsPermission_KeepTheCurrentInTheCookie_AndDeleteRemovesIt()
    {
        var app = Builder().BuildDb();
        app.AddUser("ivy");
        await using var scope = app.Scope();
        var users = scope.Users();
        await users.LoginAsync("ivy", "pw");
        var projects = scope.ServiceProvider.GetRequiredService<IProjectService<ProjectDTO>>();
        // Fetches the user model by id on each call, so it reflects what create and delete wrote
        // after login.
        async Task<string?> Permissions() => (await users.GetUserModelAsync(users.Current!.Id))!.Permissions;

        var alpha = await projects.CreateAsync(new ProjectDTO { Name = "alpha" });
        var beta = await projects.CreateAsync(new ProjectDTO { Name = "beta" });
        // Each create appends one entry, P:<id> followed by the root permission, to the creator's
        // comma-separated permissions, in creation order.
        Assert.Equal($"P:{alpha.Id}.PX,P:{beta.Id}.PX", await Permissions());
        Assert.Equal(["alpha", "beta"], (await projects.GetProjectsAsync(users.Current!)).Select(x => x.Name));
        Assert.Equal("ivy", (await projects.GetProjectAsync(alpha.Id))!.Owner?.Name);

        await projects.SetCurrentAsync(alpha.Id);
        Assert.Equal(alpha.Id, projects.Current?.Id);
        // The current project is stored in a cookie under ProjAuth.CurProjKey and reads back as
        // the project id.
        Assert.Equal(alpha.Id, await scope.Cookies().GetValueAsync<int>(ProjAuth.CurProjKey));

        var edit = (await projects.GetProjectAsync(alpha.Id))!;
        edit.Name = "alpha2";
        edit.Description = "first";
        await projects.EditAsync(edit);
        Assert.Equal(("alpha2", "first"), (projects.Current?.Name, projects.Current?.Description));
        Assert.Equal("alpha2", (await projects.GetProjectAsync(alpha.Id))!.Name);
        // An empty name makes EditAsync throw a RestException; CreateAsync also throws when no
        // name is given.
        edit.Name = "";
        await Assert.ThrowsAsync<Utils.RestException>(() => projects.EditAsync(edit));

        // Deleting removes only that project's entries from the owner's permissions; because it
        // was current, Current and its cookie are cleared too.
        await projects.DeleteAsync(alpha.Id);
        Assert.Equal($"P:{beta.Id}.PX", await Permissions());
        Assert.Null(projects.Current);
        Assert.Null(await scope.Cookies().GetStringAsync(ProjAuth.CurProjKey));
        Assert.Equal(["beta"], (await projects.GetProjectsAsync()).Select(x => x.Name));
        await Assert.ThrowsAsync<Utils.RestException>(() => projects.CreateAsync(new ProjectDTO()));
    }

    [Fact]
    public async Task ProjAuth_PassesTheRolesOfTheCurrentProject_AndNoOther()
    {
        var app = Builder().BuildDb();
        app.AddUser("jan");
        app.AddUser("kai");
        // Id of a project owned by the other user, which the second scope later tries to make
        // current.
        int nForeign;
        await using (var scope = app.Scope())
        {
            await scope.Users().LoginAsync("kai", "pw");
            nForeign = (await scope.ServiceProvider.GetRequiredService<IProjectService<ProjectDTO>>().CreateAsync(new ProjectDTO { Name = "kai's" })).Id;
        }
        await using (var scope = app.Scope())
        {
            var sp = scope.ServiceProvider;
            await scope.Users().LoginAsync("jan", "pw");
            var projects = sp.GetRequiredService<IProjectService<ProjectDTO>>();
            var own = await projects.CreateAsync(new ProjectDTO { Name = "jan's" });
            var user = (await sp.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync()).User;
            // Builds the policy the attribute describes through the registered policy provider, so
            // Allowed runs the real authorization handlers.
            var policy = (await AuthorizationPolicy.CombineAsync(sp.GetRequiredService<IAuthorizationPolicyProvider>(), [new ProjAuthAttribute(ProjPermissions.Root)]))!;
            async Task<bool> Allowed(ClaimsPrincipal? other = null, AuthorizationPolicy? otherPolicy = null)
                => (await sp.GetRequiredService<IAuthorizationService>().AuthorizeAsync(other ?? user, otherPolicy ?? policy)).Succeeded;

            // No current project is set yet, so the project-bound policy fails although the user
            // owns one.
            Assert.False(await Allowed());
            // without the project prefix the permission in any project passes; a dot-less project role holds none
            var anyProj = (await AuthorizationPolicy.CombineAsync(sp.GetRequiredService<IAuthorizationPolicyProvider>(), [new ProjAuthAttribute(ProjPermissions.Root) { Proj = false }]))!;
            Assert.True(await Allowed(otherPolicy: anyProj));
            Assert.False(await Allowed(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Role, $"P:{own.Id}")], "jwt")), anyProj));
            await projects.SetCurrentAsync(own.Id);
            Assert.True(await Allowed());
            // Making another user's project current leaves Current null, and the policy fails
            // again.
            await projects.SetCurrentAsync(nForeign);
            Assert.Null(projects.Current);
            Assert.False(await Allowed());
        }
    }

    [Fact]
    public void PermissionUtil_BuildsExtractsAddsAndRemovesProjectPermissions()
    {
        Assert.Equal("P:5.PX", PermissionUtil.Build(ProjPermissions.Root, 5));
        // Without a project id, Build returns only the permission suffix.
        Assert.Equal(".PX", PermissionUtil.Build(ProjPermissions.Root));
        Assert.Equal((12, ".PX.M"), PermissionUtil.Extract("P:12.PX.M"));
        // A role without the P: prefix extracts as project 0 with its whole text.
        Assert.Equal((0, "admin"), PermissionUtil.Extract("admin"));
        Assert.Equal("admin,P:3.PX,P:4.PX.M", PermissionUtil.Add("admin,P:3.PX", (ProjPermissions.Members, 4)));
        Assert.Equal("P:3.PX", PermissionUtil.Add(null!, (ProjPermissions.Root, 3)));
        // Every entry of project 3 is dropped, root or members, along with the empty item between
        // the commas.
        Assert.Equal("admin,P:4.PX", PermissionUtil.RemoveProj("admin,P:3.PX,,P:4.PX,P:3.PX.M", 3));
        Assert.Equal(["a", "b"], PermissionUtil.GetItems("a,,b"));
    }
}
