/*
 * Declares two ways to get a database context. The provider is generic per call over any
 * DbContext, and the repository is bound to one context type.
 */
#region using

using System.Threading.Tasks;
using Framework.Core.Utils;
using Microsoft.EntityFrameworkCore;

#endregion

namespace Framework.Core.DB;

#region Interfaces
public interface IDbRepositoryProvider{
  Task<DbCtxLock<TContext>> GetCtx<TContext>() where TContext : DbContext;
}

public interface IDbRepository<TContext> where TContext : DbContext{
  Task<DbCtxLocker<TContext>> GetCtx();
}
#endregion
