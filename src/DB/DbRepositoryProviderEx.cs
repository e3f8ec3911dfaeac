/*
 * Registers the repository provider and the repository for T as singletons. When T is the primary
 * database, the base DbContext type, and DynamicDbContext if T derives from it, resolve to the
 * scoped T instance. This relies on T itself being registered elsewhere.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Framework.Core.DB
{
  public static class DbRepositoryProviderEx
  {
    public static void AddDbRepo<T>(this IServiceCollection services, bool bPrimaryDB = true)
        where T : DbContext
    {
      services.AddSingleton<IDbRepositoryProvider, DbRepositoryProvider>();
      services.AddSingleton<IDbRepository<T>, DbRepository<T>>();
      if (bPrimaryDB)
      {
        // GetService yields null when T is not registered, so this mapping then resolves to null
        // rather than failing.
        services.AddScoped<DbContext, T>(x => x.GetService<T>());
        if (typeof(DynamicDbContext).IsAssignableFrom(typeof(T)))
        {
          services.AddScoped<DynamicDbContext>(x => x.GetService<T>() as DynamicDbContext);
          services.AddSingleton<IDbRepository<DynamicDbContext>, DbRepository<DynamicDbContext>>();
        }
      }
    }
  }
}
