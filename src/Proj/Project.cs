using Framework.Core.Acc;
using Framework.Core.DB;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Framework.Core.Proj;

public class Project : IDTOConvertable
{
    public int Id { get; set; }

    public string? Name { get; set; } = null;

    public string? Description { get; set; }

    /// <summary>
    /// External User this app belongs to
    /// </summary>
    public Acc.User? Owner { get; set; } = null;
   
    public virtual void OnDTOConvert(object trg, DTOConverter ctx)
    {
        // The cast throws if the target is not a ProjectDTO or a subclass of it.
        ProjectDTO dto = (ProjectDTO)trg;
        dto.Id = Id;
        dto.Name = Name;
        dto.Description = Description;

        //nested
        dto.Owner = ctx.Convert<UserDTO>(Owner);
    }
}

public class ProjectDTO
{
    public int Id { get; set; }

    public string? Name { get; set; } = null;

    public string? Description { get; set; }

    public UserDTO? Owner { get; set; } = null;
}

/// <summary>
/// Extension methods for easier startup setup
/// </summary>
public static class ProjectEx
{
    /// <summary>
    /// Base project service with base entity class - app specific service may replace to use this name
    /// </summary>
    /// <param name="sTableName">optional table name to be specified</param>
    public static void AddProject(this IServiceCollection services, string? sTableName = null)
    {
        // Defaults to the base entity, DTO and service types.
        services.AddProject<Project, ProjectDTO, ProjectService<Project, ProjectDTO>>(sTableName);
    }
    /// <summary>
    /// Base project service with default or custom entity class
    /// </summary>
    /// <typeparam name="T">custom entity to use ProjectService<></typeparam>
    /// <param name="sTableName">optional table name to be specified</param>
    public static void AddProject<T, TDTO>(this IServiceCollection services, string? sTableName = null)
       where T : Project, new()
       where TDTO : ProjectDTO, new()
    {
        services.AddProject<T, TDTO, ProjectService<T, TDTO>>(sTableName);
    }

    /// <summary>
    /// Base project service with custom or default entity class - app specific service should be specified
    /// </summary>
    /// <typeparam name="T">entity class override with custom column definitions</typeparam>
    /// <typeparam name="TSRV">service class built against the above entity and DTO</typeparam>
    public static void AddProject<T, TDTO, TSRV>(this IServiceCollection services, string? sTableName = null)
        where T : Project, new()
        where TDTO : ProjectDTO, new()
        where TSRV : ProjectService<T, TDTO>
    {
        // The table for T must be registered before the service uses it. A null name leaves the
        // choice to the provider.
        DynamicDbTableProvider.Register<T>(sTableName);

        services.AddHttpContextAccessor();
        // Registered as scoped because the handler depends on NavigationManager and the project
        // service, which are scoped per circuit or request.
        services.AddScoped<IAuthorizationHandler, ProjAuthHandler>();

        services.AddScoped<IProjectService<TDTO>, TSRV>();
        // Resolves the base interface to the same scoped instance as IProjectService<TDTO>, so the
        // auth handler and the app share one service per scope.
        services.AddScoped<IProjectServiceBase>(x => x.GetService<IProjectService<TDTO>>()!);

        services.AddBrowserCookie(); //this is for getting the current project from the cookie before SPA has started
    }
}
