/*
 * Registers user authentication in the service container and the request pipeline. The shorter
 * AddUserAuth overloads pass down to the one that takes entity, DTO and service types. That
 * overload registers the entity table, JWT authentication, the scoped state provider, the user
 * service and browser cookies, and can also register the user controller. UseUserAuth must then
 * run on the built app.
 */
using Framework.Core.Auth;
using Framework.Core.DB;
using Framework.Core.Controller;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Hosting;

namespace Framework.Core.Acc;

public static class UserEx {
    public static void AddUserAuth(this IServiceCollection services, ConfigurationManager config, bool bUseController = false, string? sTableName = null) {
        // Defaults to the base User and UserDTO types with the stock UserService.
        services.AddUserAuth<User, UserDTO>(config, bUseController, sTableName);
    }
    public static void AddUserAuth<T, TDTO>(this IServiceCollection services, ConfigurationManager config, bool bUseController = false, string? sTableName = null) where T : User, new() where TDTO : UserDTO, new() {
        services.AddUserAuth<T, TDTO, UserService<T, TDTO>>(config, bUseController, sTableName);
    }
    public static void AddUserAuth<T, TDTO, TSRV>(this IServiceCollection services, ConfigurationManager config, 
        bool bUseController = false, string? sTableName = null) where T : User, new() where TDTO : UserDTO, new() where TSRV : UserService<T, TDTO> {
        DynamicDbTableProvider.Register<T>(sTableName);

        services.AddJwtAuthentication(config);
        services.AddScoped<AuthenticationStateProvider, AuthStateProvider<TDTO>>();
        services.AddScoped<IUserService<T, TDTO>, TSRV>();
        // Resolves the same scoped instance registered on the previous line, so both interfaces
        // share one service per scope.
        services.AddScoped<IUserServiceBase>(x => x.GetService<IUserService<T, TDTO>>());
        services.AddBrowserCookie();
        if (bUseController) DynamicControllerProvider.Register<UserController<T, TDTO>>("User");
    }

    public static void UseUserAuth(this WebApplication app) {
        // Authentication must come before authorization so the user is known when policies are
        // checked.
        app.UseAuthentication().UseAuthorization();
    }
    public static void RegisterUserControllerAuth(this IServiceCollection services, params string[] roles) {
        // Applies the given roles to the controller's Get action; the service collection itself is
        // not used.
        DynamicAuthorizeProvider.RegisterAPIAuth(nameof(UserController), "Get", roles);
    }

    public static string? EncryptPassword(string? sPassword) {
        if(string.IsNullOrEmpty(sPassword)) 
            return null;
        // Hashes the UTF-16 bytes of the password with SHA-256 and returns Base64, so equal
        // passwords always give the same string.
        var pwdBytes = Encoding.Unicode.GetBytes(sPassword);
        var hashBytes = SHA256.Create().ComputeHash(pwdBytes);
        return Convert.ToBase64String(hashBytes);
    }
}
