using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Framework.Core.Auth;

/// <summary>Authorize an API by Role</summary>
/// <remarks>Parameters: A list of roles</remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
public class DynamicAuthorizeAttribute : Attribute, IAuthorizationFilter
{
    // Role list
    public string[] Roles { get; protected set; }

    /// <param name="roles">a list of roles</param>
    /// <remarks>Identifier un ensemble de roles</remarks>
    public DynamicAuthorizeAttribute(params string[] roles)
    {
        // Copied so later changes to the caller's array do not alter the roles.
        Roles = roles.ToArray();
    }

    /// <summary>
    /// Any failed check yields 401, never 403, even for an authenticated user lacking a role.
    /// </summary>
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // Static roles are tried first, then the roles registered for the route template.
        if (!OnIsValidContext(context))
            context.Result = new UnauthorizedResult();
    }

    /// <summary>Check the context validity</summary>
    protected virtual bool OnIsValidContext(AuthorizationFilterContext context) => DynamicAuthorizeProvider.IsValid(this, context);
}
