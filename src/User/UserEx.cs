/*
 * Wires the user feature into an application: AddUserAuth registers the User table, JWT
 * authentication, the cookie service, the scoped provider and user service, and the controller if
 * requested; UseUserAuth adds the middleware; RegisterUserControllerAuth sets the roles allowed on
 * UserController.Get.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Framework.Core.Auth;
using Framework.Core.DB;
using Framework.Core.Controller;
using Framework.Core.Utils;

namespace Framework.Core.User
{
    public static class UserEx
    {
        //call this in program.cs after var builder = WebApplication.CreateBuilder(args);
        public static void AddUserAuth(this IServiceCollection services, ConfigurationManager config, bool bUseController = false, string? sTableName = null)
        {
            DynamicDbTableProvider.Register<User>(sTableName);

            services.AddJwtAuthentication(config);
            // UserService casts the injected provider to AuthStateProvider, so this mapping must
            // stay; both are scoped and share one instance per scope.
            services.AddScoped<AuthenticationStateProvider, AuthStateProvider>();
            services.AddScoped<IUserService, UserService>();
            services.AddBrowserCookie();

            if (bUseController) DynamicControllerProvider.Register<UserController>();
        }

        public static void UseUserAuth(this WebApplication app)
        {
            // Authentication must run first so authorization sees the signed-in user.
            app.UseAuthentication();
            app.UseAuthorization();
        }

        public static void RegisterUserControllerAuth(this IServiceCollection services, params string[] roles)
        {
            DynamicAuthorizeProvider.RegisterAPIAuth(nameof(UserController), nameof(UserController.Get), roles);
        }

    }
}
