/*
 * Pairs a freshly scoped DbContext with a semaphore slot. The constructor creates a DI scope and
 * resolves the context without waiting on the semaphore, so the caller takes the slot beforehand.
 * Dispose ends the scope, then releases the slot.
 */
using System;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Framework.Core.DB;

public class DbCtxLock : IDisposable {
    readonly IServiceScopeFactory _factory;
    readonly IServiceScope _scope;
    readonly SemaphoreSlim _mutex;

    public DbContext DB { get; private set; }

    public DbCtxLock(IServiceScopeFactory factory, SemaphoreSlim mutex) {
        _factory = factory;
        _mutex = mutex;
        _scope = _factory.CreateScope();
        DB = _scope.ServiceProvider.GetService<DbContext>();
    }

    public void Dispose() {
        _scope.Dispose();
        _mutex.Release();
    }
}
