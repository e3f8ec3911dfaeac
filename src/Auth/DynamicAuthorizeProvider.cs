using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Framework.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Framework.Core.Auth;

/// <summary>A collection of API authorization</summary>
public class DynamicAuthorizeProvider
{
    /// <summary>
    /// Lazy creation is not locked; concurrent first access may build two instances and lose
    /// registrations made on one.
    /// </summary>
    private static DynamicAuthorizeProvider _singleton;

    // Api Path to Authorize Attribute lists
    private Dictionary<string, List<AuthorizeAttribute>> _api2Attrs = new Dictionary<string, List<AuthorizeAttribute>>();

    public static DynamicAuthorizeProvider Singleton
    {
        get
        {
            if (_singleton == null)
                _singleton = new DynamicAuthorizeProvider();            // initialisation à la volée
            return _singleton;
        }
    }

    /// <summary>Register authorize attributes for a signle API</summary>
    /// <param name="sAPIPath">API path (without "&lt;controller&gt;/" prefix and can be terminated by parameters)</param>
    /// <param name="attribs">Authorize attributes</param>
    /// <remarks>Désigner les rôles autorisés pour un API</remarks>
    public static void Register(string sAPIPath, params AuthorizeAttribute[] attribs)
    {
        // Repeated registrations for the same path accumulate rather than replace; the dictionary
        // is not synchronized, so register before requests are served.
        if (!Singleton._api2Attrs.TryGetValue(sAPIPath, out var lst))
        {
            lst = new List<AuthorizeAttribute>();
            Singleton._api2Attrs[sAPIPath] = lst;
        }
        lst.AddRange(attribs);
    }

    /// <summary>Register authorize attributes for a signle API</summary>
    /// <param name="sAPIPath">API path (without "&lt;controller&gt;/" prefix and can be terminated by parameters)</param>
    /// <param name="roles">Authorized roles</param>
    /// <remarks>Désigner les rôles autorisés pour un API</remarks>
    public static void RegisterByRole(string sAPIPath, params string[] roles)
    {
        Register(sAPIPath, new AuthorizeByRoleAttribute(roles));
    }

    /// <summary>Register authorize attributes  for a signle API</summary>
    /// <param name="sController">Controller name</param>
    /// <param name="sMethod">Controller method</param>
    /// <param name="roles">Authorized roles</param>
    /// <remarks>Désigner les rôles autorisés pour un API</remarks>
    public static void RegisterAPIAuth(string sController, string sMethod, params string[] roles)
    {
        // Removes every "Controller" occurrence, not only the suffix, then lowercases so keys
        // match the lowercased route template in IsValid.
        sController = sController.Replace("Controller", "");
        sController = sController.ToLower();
        RegisterByRole($"{sController}/{sMethod.ToLower()}", roles);
    }

    /// <summary>Check the &lt;attr&gt; and &lt;context&gt; validity</summary>
    public static bool IsValid(DynamicAuthorizeAttribute attr, AuthorizationFilterContext context)
    {
        // Calculer les rôles des utilisateurs
        var roles = context.HttpContext.User.Claims.Where(x => x.MatchClaim(ClaimTypes.Role)).Select(x => x.Value).ToList();

        // Vérifier that the token is valid regarding to simple role access
        if (attr.Roles.Length > 0 && roles.Intersect(attr.Roles).Any())
            return true;

        // Vérifier that the token is dynamically linked to complex role access
        var sApiPath = context.ActionDescriptor?.AttributeRouteInfo?.Template;
        // Without an attribute route there is no key to look up, so access is denied.
        if (sApiPath == null) return false;
        // Only the template is lowercased, so paths registered through Register must already be
        // lowercase to match.
        sApiPath = sApiPath.ToLower();
        if (!Singleton._api2Attrs.TryGetValue(sApiPath, out var lst))
            return false;
        // Attributes with null Roles add nothing; roles are split on commas without trimming, so
        // "a, b" yields " b".
        var allRoles = lst.Where(x => x.Roles != null).SelectMany(x => x.Roles.Split(',')).ToList();
        if (!roles.Intersect(allRoles).Any()) return false;

        return true;
    }
}
