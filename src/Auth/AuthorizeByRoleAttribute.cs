/*
 * Restricts a class or method to the given roles by storing them as the comma-separated Roles
 * string of the base authorize attribute.
 */
using System;
using Microsoft.AspNetCore.Authorization;

namespace Framework.Core.Auth;

/// <summary>Désigner les roles</summary>
/// <remarks>Paramères: Les roles en string.</remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
public class AuthorizeByRoleAttribute : AuthorizeAttribute
{
    public AuthorizeByRoleAttribute(params string[] roles)
    {
        // For example, roles "admin" and "user" become "admin,user".
        Roles = string.Join(",", roles);
    }
}
