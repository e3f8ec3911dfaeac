using Framework.Core.Acc;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Framework.Core.Proj;

public class ProjAuth
{
    public const string CurProjKey = "PROJ";
}

/// <summary>
/// Custom authorization evaluation:
/// 1. Check URI for /[AppId]/[ProjId]/...
/// 2. Check selected Project in the Cookie
/// 3. Finally, pick any SIGN Role available
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
public class ProjAuthAttribute : AuthorizeAttribute
{
    /// <summary>
    /// ProjectType sign tag scoping access program area e.g. PW{Permissions ~ E: Edit | ~E: Read Only}
    /// </summary>
    public const string ProjNum = "PW";

    /// <summary>
    /// Access: (~)Edit | (~)Read Only | (~)None | Print | Approve
    /// </summary>
    public string Permissions => Roles;

    private readonly string[] _arPermissions;

    /// <summary>
    /// The project area scoping default true e.g. PW#=Permissions | ScopePW=?Permissions; a named
    /// Proj = false is set after the constructor and takes the prefix off again.
    /// </summary>
    public bool Proj { get; set { field = value; if (!value) Roles = string.Join(",", _arPermissions); } } = true;

    public ProjAuthAttribute(params string[] arPermissions)
    {
        _arPermissions = arPermissions;
        if (Proj)
        {
            // Each permission gets the "PW" prefix, e.g. ("E", "A") gives "PWE,PWA". No arguments
            // gives just "PW".
            Roles = arPermissions.Length == 0 ? ProjNum : string.Join(",",
                arPermissions.Select(x => ProjNum + x));
        }
        else Roles = string.Join(",", arPermissions);
    }
}

public class ProjAuthHandler : AuthorizationHandler<RolesAuthorizationRequirement>
{
    private readonly IProjectServiceBase _projSrv;
    private readonly IHttpContextAccessor _httpCtxAccessor;
    private readonly NavigationManager _navMgr;

    /// <summary>
    /// Must use IProjectServiceBase and IHttpContextAccessor
    /// </summary>
    public ProjAuthHandler(IProjectServiceBase projSrv, IHttpContextAccessor httpCtxAccessor,
        NavigationManager navMgr)
    {
        _projSrv = projSrv;
        _httpCtxAccessor = httpCtxAccessor;
        _navMgr = navMgr;
    }
   
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        RolesAuthorizationRequirement requirement)
    {
        if (context.User == null) return Task.CompletedTask;

        string? sUri;
        string? sCookie = null;
        if (_httpCtxAccessor.HttpContext != null) //when not via SignalR Hub
        {
            HttpRequest req = _httpCtxAccessor.HttpContext.Request;
            sUri = $"{req.Path}{req.QueryString}";
            sCookie = req.Cookies[ProjAuth.CurProjKey]; //getting from cookie!
        }
        else
            sUri = _navMgr?.Uri; //WSS on https have no HttpContext

        // A non-positive result means no project was determined, and project-prefixed requirements
        // are then checked unchanged.
        int iProj = _projSrv.OnGetProjForAuth(sUri, sCookie);
        string? sProj = iProj > 0 ? iProj.ToString() : null;

        string[] arRoles = context.User.Claims.Where(x => x.Type == ClaimTypes.Role)
            .Select(x => x.Value).ToArray();
        bool? bAnyAppSignedIn = null;
        bool? bAnyProjSignedIn = null;
        bool bMatch = false;
        foreach (string reqRole in requirement.AllowedRoles) //anyone OR one of the allowed
        {
            //If ProjNum in front then user must be signed in any Project mode else just must match a Role
            if (reqRole.StartsWith(ProjAuthAttribute.ProjNum))
            {
                // With a project resolved, "PW" becomes "P:" plus the number, e.g. project 5 turns
                // "PWE" into "P:5E". Without a project the requirement keeps its "PW" prefix.
                string sRole = sProj != null ? reqRole.Replace(ProjAuthAttribute.ProjNum, "P:" + sProj) : reqRole;
                // User roles are compared as prefixes through RoleCovers, so a user role "P:5"
                // satisfies "P:5E" but not "P:51E".
                bMatch = arRoles.Any(x => RoleCovers(sRole, x));
                if (bMatch) break;
                // Any role without the "P:" prefix counts as an application sign-in. This is
                // computed at most once per call and reused for later requirements.
                bAnyAppSignedIn ??= arRoles.Any(x => !x.StartsWith("P:"));
                if (bAnyAppSignedIn.Value) //fallback in case only Sign Role is available
                {
                    // Fallback for users with only a sign role: "PWE" is reduced to "E" and
                    // matched against the user's roles without any project.
                    sRole = reqRole.Replace(ProjAuthAttribute.ProjNum, string.Empty);
                    bMatch = arRoles.Any(x => RoleCovers(sRole, x));
                    if (bMatch) break;
                }
            }
            else //ProjNum not in front
            {
                // Computed lazily and shared across the loop. Requirements without the "PW" prefix
                // are checked only when the user holds at least one project role.
                bAnyProjSignedIn ??= arRoles.Any(x => x.StartsWith("P:"));
                if (bAnyProjSignedIn.Value)
                {
                    // Matches when the requirement starts with the permission name that
                    // PermissionUtil.Extract returns for any user role.
                    bMatch = arRoles.Select(x => PermissionUtil.Extract(x).sPerm).Any(x => reqRole.StartsWith(x));
                    if (bMatch) break;
                }
            }
        }

        if (bMatch)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }
        // Not calling Fail leaves other handlers free to succeed for the same requirement.
        return Task.CompletedTask; //no need to fail unnecessary chain
    }

    /// <summary>
    /// Role prefix match that does not split a project number, e.g. "P:1" covers "P:1E" but not "P:12E"
    /// </summary>
    private static bool RoleCovers(string sRole, string sUserRole)
    {
        if (!sRole.StartsWith(sUserRole)) return false;
        // An empty user role covers every requirement, and an exact match always covers.
        if (sRole.Length == sUserRole.Length || sUserRole.Length == 0) return true;
        // This rejects a match whose cut falls between two digits, e.g. "P:1" against "P:12E" ends
        // on '1' with '2' next.
        return !(char.IsDigit(sUserRole[^1]) && char.IsDigit(sRole[sUserRole.Length]));
    }
}
