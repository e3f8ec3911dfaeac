/*
 * Wraps a DbCtxLock so callers see only the context and a Dispose that ends the scope and releases
 * the lock.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace Framework.Core.DB
{
  public class DbCtxLocker<TContext> : IDisposable where TContext : DbContext
  {
    private readonly DbCtxLock<TContext> _locker;

    public TContext DB => _locker.DB;

    public DbCtxLocker(DbCtxLock<TContext> locker)
    {
      _locker = locker;
    }

    public void Dispose() => _locker.Dispose();
  }
}
