using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Framework.Utils;

namespace Framework.Core.DB
{
  /// <summary>
  /// Keeps one semaphore per context type so each context type is used by one caller at a time.
  /// </summary>
  public class DbRepositoryProvider : IDbRepositoryProvider
  {
    private readonly IServiceScopeFactory _factory;
    private readonly SemaphoreSlim        _mutex = new(1, 1);

    private Dictionary<Type, SemaphoreSlim> _dbMutex = new();

    public DbRepositoryProvider(IServiceScopeFactory factory)
    {
      _factory = factory;
    }

    public async Task<DbCtxLock<TContext>> GetCtx<TContext>()
        where TContext : DbContext
    {
      // The outer lock only guards the dictionary; the wait on the type semaphore happens after
      // it is released, so a waiter for one type does not hold up requests for other types.
      SemaphoreSlim? mutex;
      using (await AsyncLocker.Lock(_mutex))
      {
        if (!_dbMutex.TryGetValue(typeof(TContext), out mutex))
        {
          mutex = new SemaphoreSlim(1, 1);
          _dbMutex[typeof(TContext)] = mutex;
        }
      }
      await mutex.WaitAsync();
      try
      {
        return new DbCtxLock<TContext>(_factory, mutex);
      }
      catch
      {
        // the lock never came to be, so its semaphore is given back here
        mutex.Release();
        throw;
      }
    }
  }
}
