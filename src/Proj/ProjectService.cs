/*
 * Loads, creates, edits and deletes projects of entity type T through a repository context and
 * returns them as TDTO, while tracking one current project for the signed-in user. The current
 * project id is kept in a browser cookie. When the user changes, the current project is cleared if
 * the new user is not its owner; otherwise it is restored from the cookie. Create, edit and delete
 * also change the owner's permissions, then refresh the user service's current user. Subclasses
 * adjust behaviour through protected virtual hooks: OnGetProject shapes every query,
 * OnSetCurrentAsync can refuse a current project, and the create, edit and delete hooks run inside
 * the same context before saving.
 */
using Framework.Core.DB;
using Framework.Core.Logger;
using Framework.Core.Utils;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Framework.Core.Proj;

public class ProjectService<T, TDTO> : IProjectService<TDTO>, IDisposable
    where T : Project, new()
    where TDTO : ProjectDTO, new()
{
    protected readonly IDbRepository<DynamicDbContext> _dbRepo;
    protected readonly Acc.IUserServiceBase _usrSrv;
    protected readonly IBrowserCookie _cookies;

    /// <summary>
    /// Cached cookie value. Once it holds any value, including 0, InitializeAsync stops reading the
    /// cookie, and SetCurrentAsync overwrites it with the requested id even when that project is
    /// refused.
    /// </summary>
    private int? _nProjCookieId;

    public event Action<TDTO>? OnChanged;

    private TDTO? _current;
    public TDTO? Current => _current;
    public ProjectDTO? CurrentProj => _current;

    public ProjectService(DB.IDbRepository<DynamicDbContext> dbRepo,
        Acc.IUserServiceBase usrSrv,
        IBrowserCookie cookies)
    {
        _dbRepo = dbRepo;
        _usrSrv = usrSrv;
        _cookies = cookies;
        // Dispose removes this handler; until then the user service holds a reference to this
        // instance.
        _usrSrv.OnUserChanged += OnUserChanged;
    }

    //INTERN
    public virtual int OnGetProjForAuth(string sUrl, string sCookieProj)
    {
        // Both parameters are ignored here and the result is 0 when no project is current;
        // overrides can use them.
        return CurrentProj != null ? CurrentProj.Id : 0;
    }


    private void OnUserChanged(Acc.UserDTO? usr)
    {
        if (usr == null)
        {
            _current = null;
            OnChanged?.Invoke(null!);
        }
        else
        {
            // Runs when there is no current project or the same owner signed in again, and tries
            // to restore the project from the cookie. The task is not awaited, so errors are
            // swallowed inside InitializeAsync.
            if (_current != null &&
                usr.Id != _current.Owner.Id)
            {
                _current = null;
                OnChanged?.Invoke(null!);
            }
            else
                _ = InitializeAsync();
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            if(!_nProjCookieId.HasValue)
                _nProjCookieId = await _cookies.GetValueAsync<int>(ProjAuth.CurProjKey);
            if (_nProjCookieId.HasValue && _nProjCookieId.Value != 0)
                await SetCurrentAsync(_nProjCookieId.Value);
        }
        catch { }
    }

    public async Task SetCurrentAsync(int nId)
    {
        // Asking for the id that is already current writes no cookie and raises no OnChanged.
        if (_current != null && _current.Id == nId)
            return;

        TDTO? current = null;

        if (nId != 0)
            current = await GetProjectAsync(nId);
        else
            current = null;

        // When nId is 0 the hook receives null, which the default hook accepts. Example:
        // SetCurrentAsync(5) for a project owned by another user is refused, so _current becomes
        // null, the cookie is removed and _nProjCookieId stays 5.
        if (!await OnSetCurrentAsync(current!))
            current = null;

        _current = current;

        try
        {
            _nProjCookieId = nId;
            if (_current != null)
                await _cookies.SetValueAsync(ProjAuth.CurProjKey, _current.Id);
            else
                await _cookies.RemoveAsync(ProjAuth.CurProjKey);
        }
        catch { }

        OnChanged?.Invoke(_current!);
    }

    public async Task<TDTO> CreateAsync(TDTO req)
    {
        // Requires a signed-in user: with CurrentUser null this line throws before the name is
        // checked.
        LogUtil.WriteInfo("[Project] Create: " + req.Name + " by " + _usrSrv.CurrentUser!.Name);

        if (string.IsNullOrEmpty(req.Name))
            throw new RestException("Name", "No project name specified");

        // The owner is always the current user, whatever req.Owner held.
        req.Owner = _usrSrv.CurrentUser;

        var proj = new T()
        {
            Name = req.Name,
            Description = req.Description
        };

        var usr = await _usrSrv.GetUserBaseModelAsync(req.Owner.Id);
        if (usr == null)
            throw new RestException("Owner", "User not found");
        proj.Owner = usr;

        using (var ctx = await _dbRepo.GetCtx())
        {
            await SimulatedLatency.Wait();

            await OnCreateAsync(proj, req, ctx.DB);

            // Marks the owner as updated so that the permission added below is saved with it.
            ctx.DB.Update(proj.Owner);
            ctx.DB.Add(proj);
            await ctx.DB.SaveChangesAsync();

            // the permission names the project id, known only once the project is saved
            await OnAddPremissionAsync(proj);
            // Second save, because OnAddPremissionAsync pairs the permission with proj.Id, which
            // exists only after the first save.
            await ctx.DB.SaveChangesAsync();
        }

        // Refreshes the current user so that it carries the new permission.
        await _usrSrv.UpdtCurrent();

        var conv = new DTOConverter();
        return conv.Convert<TDTO>(proj);
    }
    public async Task EditAsync(TDTO req)
    {
        LogUtil.WriteInfo("[Project] Edit: " + req.Name + " by " + _usrSrv.CurrentUser!.Name);

        // The new owner is loaded up front but checked for null only when the owner actually
        // changes.
        var usr = await _usrSrv.GetUserBaseModelAsync(req.Owner.Id);

        T? proj = null;
        bool bUpdtd = false;
        using (var ctx = await _dbRepo.GetCtx())
        {
            await SimulatedLatency.Wait();

            var qry = ctx.DB.GetTbl<T>()
                .Where(x => x.Id == req.Id);
            // The default hook includes Owner, which the owner comparison below reads.
            qry = OnGetProject(qry);

            proj = await qry.FirstOrDefaultAsync();

            if (proj != null)
            {
                if (proj.Name != req.Name)
                {
                    bUpdtd = true;
                    // The name is validated only when it changed. Throwing here leaves before
                    // SaveChangesAsync, so nothing is stored.
                    if (string.IsNullOrEmpty(req.Name))
                        throw new RestException("Name", "No project name specified");

                    proj.Name = req.Name;
                }

                if (!string.Equals(proj.Description, req.Description))
                {
                    bUpdtd = true;
                    proj.Description = req.Description;
                }

                if (proj.Owner.Id != req.Owner.Id)
                {
                    bUpdtd = true;
                    // The old owner loses the project permission and is marked for update before
                    // the swap; the new owner then gains it.
                    await OnRemovePremissionAsync(proj);
                    ctx.DB.Update(proj.Owner);

                    if (usr == null)
                        throw new RestException("Owner", "Owner not found!");
                    proj.Owner = usr;
                    await OnAddPremissionAsync(proj);

                    ctx.DB.Update(proj.Owner);
                }

                // The hook runs even when nothing else changed, and its result can trigger the
                // save on its own.
                bool bChgd = await OnEditAsync(proj, req, ctx.DB);
                bUpdtd = bUpdtd || bChgd;
                if (bUpdtd)
                {
                    ctx.DB.Update(proj);
                    await ctx.DB.SaveChangesAsync();
                }
            }

        }

        // Re-checks the edited current project. If ownership moved to another user, the default
        // hook refuses it and the current project is cleared without touching the cookie.
        if (bUpdtd && Current != null && Current.Id == req.Id)
        {
            var conv = new DTOConverter();
            var dto = conv.Convert<TDTO>(proj!);

            if (!await OnSetCurrentAsync(dto))
                dto = null;
            _current = dto;
            await _usrSrv.UpdtCurrent();
            OnChanged?.Invoke(_current!);
        }
    }

    /// <summary>
    /// Passing bUpdtCurrent false keeps the current project even when it is the one deleted.
    /// </summary>
    public async Task DeleteAsync(int nId, bool bUpdtCurrent = true)
    {
        using (var ctx = await _dbRepo.GetCtx())
        {
            await SimulatedLatency.Wait();

            var qry = ctx.DB.GetTbl<T>()
                .Where(x => x.Id == nId);
            qry = OnGetProject(qry);

            T? proj = await qry.FirstOrDefaultAsync();
            if (proj != null)
            {
                LogUtil.WriteInfo("[Project] Delete: " + proj.Name + " by " + _usrSrv.CurrentUser!.Name);

                // Permissions are removed before the subclass hook and the removal, and all of it
                // is saved in one SaveChangesAsync.
                await OnRemovePremissionAsync(proj);

                await OnDeleteAsync(proj, ctx.DB);

                ctx.DB.Update(proj.Owner);
                ctx.DB.Remove(proj);
                await ctx.DB.SaveChangesAsync();
            }
        }

        await _usrSrv.UpdtCurrent();
        // SetCurrentAsync(0) removes the cookie and raises OnChanged with null.
        if (bUpdtCurrent && Current != null && Current.Id == nId)
            await SetCurrentAsync(0);


    }

    public async Task<TDTO> GetProjectAsync(int nId)
    {
        T? proj = null;
        using (var ctx = await _dbRepo.GetCtx())
        {
            await SimulatedLatency.Wait();

            var qry = ctx.DB.GetTbl<T>()
                .Where(x => x.Id == nId);
            qry = OnGetProject(qry);

            proj = await qry.FirstOrDefaultAsync();
        }

        var conv = new DTOConverter();
        return conv.Convert<TDTO>(proj!);
    }

    public async Task<TDTO[]> GetProjectsAsync(Acc.UserDTO user)
    {
        var arr = new T[] { };
        using (var ctx = await _dbRepo.GetCtx())
        {
            await SimulatedLatency.Wait();

            var qry = ctx.DB.GetTbl<T>()
                .Where(x => x.Owner.Id == user.Id);
            qry = OnGetProject(qry);

            arr = await qry.ToArrayAsync();
        }

        var conv = new DTOConverter();
        return arr.Select(x => conv.Convert<TDTO>(x!)).ToArray();
    }

    public async Task<TDTO[]> GetProjectsAsync()
    {
        var arr = new T[] { };
        using (var ctx = await _dbRepo.GetCtx())
        {
            await SimulatedLatency.Wait();

            var qry = ctx.DB.GetTbl<T>()
                .AsQueryable();
            // With no filter this returns every project that OnGetProject lets through, whoever
            // owns it.
            qry = OnGetProject(qry);

            arr = await qry.ToArrayAsync();
        }

        var conv = new DTOConverter();
        return arr.Select(x => conv.Convert<TDTO>(x!)).ToArray();
    }

    public void Dispose()
    {
        _usrSrv.OnUserChanged -= OnUserChanged;
    }

    //Virtuals
    protected virtual Task<bool> OnSetCurrentAsync(TDTO current)
    {
        // Refuses only when both a current project and a signed-in user exist and their ids
        // differ. A null project or no signed-in user passes.
        if (current != null &&
            _usrSrv.CurrentUser != null &&
            _usrSrv.CurrentUser.Id != current.Owner.Id)
            return Task.FromResult(false);

        return Task.FromResult(true);
    }

    protected virtual Task OnAddPremissionAsync(T proj)
    {
        // The permission pairs Root with proj.Id, so the project must already be saved and its
        // Owner loaded.
        proj.Owner.Permissions = PermissionUtil.Add(proj.Owner.Permissions,
            (ProjPermissions.Root, proj.Id));
        return Task.CompletedTask;
    }

    protected virtual Task OnRemovePremissionAsync(T proj)
    {
        // Owner must be loaded; the default OnGetProject query includes it.
        proj.Owner.Permissions = PermissionUtil.RemoveProj(proj.Owner.Permissions, proj.Id);
        return Task.CompletedTask;
    }

    protected virtual Task OnCreateAsync(T proj, TDTO req, DynamicDbContext db) => Task.CompletedTask;

    protected virtual Task<bool> OnEditAsync(T proj, TDTO req, DynamicDbContext db) => Task.FromResult(false);

    protected virtual Task OnDeleteAsync(T proj, DynamicDbContext db) => Task.CompletedTask;

    protected virtual IQueryable<T> OnGetProject(IQueryable<T> qry)
    {
        // Overrides should keep this Include, because EditAsync, DeleteAsync and OnSetCurrentAsync
        // read Owner.
        return qry.Include(proj => proj.Owner);
    }
}
