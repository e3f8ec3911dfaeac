/*
 * Resolves T in its own scope, creates the database if it does not exist, runs the seeding
 * callback and saves its changes before the scope is disposed.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Framework.Core.Utils;

namespace Framework.Core.DB
{
  public static class DbSeeder
  {
    public static void SeedDb<T>(this IServiceProvider services, Action<T> onSeed)
        where T:DbContext
    {
      using (var scope = services.GetScopeService<T>())
      {
        var context = scope.Service;
        context.Database.EnsureCreated();
        onSeed(context);
        context.SaveChanges();
      }
    }
  }
}
