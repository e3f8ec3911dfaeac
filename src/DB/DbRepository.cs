/*
 * Asks the provider for a locked context of type TContext, waiting until no other holder has one,
 * and wraps it; the caller must dispose the result to let the next caller in.
 */
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Framework.Core.DB
{
  public class DbRepository<TContext> : IDbRepository<TContext>
      where TContext : DbContext
  {
    private readonly IDbRepositoryProvider _dbRepo;

    public DbRepository(IDbRepositoryProvider dbRepo)
    {
      _dbRepo = dbRepo;
    }

    public async Task<DbCtxLocker<TContext>> GetCtx()
    {
      var locker = await _dbRepo.GetCtx<TContext>();
      return new DbCtxLocker<TContext>(locker);
    }
  }
}
