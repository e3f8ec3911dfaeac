/*
 * Gives access to a DbContext resolved in its own DI scope while holding a semaphore that the
 * caller has already acquired; the constructor does not wait on it. Disposing ends the scope and
 * then releases the semaphore, so the next waiter for this context type can proceed.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Framework.Core.DB
{
  public class DbCtxLock<TContext> : IDisposable where TContext : DbContext
  {
    private readonly IServiceScopeFactory          _factory;
    private readonly IServiceScope                 _scope;
    private readonly System.Threading.SemaphoreSlim _mutex;

    public TContext DB { get; private set; }

    public DbCtxLock(IServiceScopeFactory factory, System.Threading.SemaphoreSlim mutex)
    {
      _factory = factory;
      _mutex   = mutex;
      _scope   = _factory.CreateScope();

      DB = _scope.ServiceProvider.GetRequiredService<TContext>();
    }

    public void Dispose()
    {
      _scope.Dispose();
      // Released after the scope is disposed, so the context is gone before another caller can get
      // one.
      _mutex.Release();
    }
  }
}
