/*
 * Swagger operation filter that marks an endpoint as needing a Bearer token when its method or
 * declaring class carries authorization attributes. Apply gathers policy names and roles from
 * AuthorizeAttribute instances, resolves each policy through the injected AuthorizationOptions to
 * read its "scope" claim requirements, and also looks for DynamicAuthorizeAttribute. When any of
 * these yields something, the operation gains 401 and 403 responses and one security requirement
 * on the "Bearer" scheme.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Framework.Core.Auth;

/// <summary>
/// Add JWT on swagger params for methods with [Authorize] attribute
/// </summary>
public class JwtOperationFilter : IOperationFilter
{
    private readonly AuthorizationOptions _authorizationOptions;

    public JwtOperationFilter(IOptions<AuthorizationOptions> authorizationOptions)
    {
        // The options value is read once here and reused for every Apply call; a null wrapper
        // fails at construction.
        _authorizationOptions = authorizationOptions?.Value ?? throw new ArgumentNullException(nameof(authorizationOptions));
    }

    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // Method and class attributes are merged with Union; attributes without a Policy or Roles
        // value add nothing, so a bare [Authorize] alone does not trigger the block below. Roles
        // are split on commas, e.g. "Admin,User" gives Admin and User.
        var policyNames = context.MethodInfo.GetCustomAttributes(true)
            .Union(context.MethodInfo.DeclaringType!.GetCustomAttributes(true))
            .OfType<AuthorizeAttribute>()
            .Select(attr => attr.Policy)
            .Where(x => x != null)
            .Distinct();

        // Policy names map to scopes
        var requiredScopes = policyNames
            .Select(x => this._authorizationOptions.GetPolicy(x!))
            .Where(x => x != null)
            .SelectMany(p => p!.Requirements.OfType<ClaimsAuthorizationRequirement>())
            .Where(x => x.ClaimType == "scope" && x.AllowedValues != null)
            .SelectMany(x => x.AllowedValues!)
            .Distinct()
            .ToList();

        // Roles are done differently
        var requiredRoles = context.MethodInfo.GetCustomAttributes(true)
            .Union(context.MethodInfo.DeclaringType!.GetCustomAttributes(true))
            .OfType<AuthorizeAttribute>()
            .Select(attr => attr.Roles)
            .Where(x => x != null)
            .SelectMany(x => x!.Split(',', StringSplitOptions.RemoveEmptyEntries))
            .Distinct();

        IEnumerable<DynamicAuthorizeAttribute> dynamicAuthorizations = context.MethodInfo
            .GetCustomAttributes(true)
            .Union(context.MethodInfo.DeclaringType!.GetCustomAttributes(true))
            .OfType<DynamicAuthorizeAttribute>()
            .Distinct();
        
        // One non-empty source is enough, e.g. a role-only attribute with no policy still marks
        // the operation.
        if (requiredScopes.Any() || requiredRoles.Any() || dynamicAuthorizations.Any())
        {
            operation.Responses ??= new OpenApiResponses();
            // TryAdd keeps any 401 or 403 response the operation already describes.
            operation.Responses.TryAdd("401", new OpenApiResponse { Description = "Unauthorized" });
            operation.Responses.TryAdd("403", new OpenApiResponse { Description = "Forbidden" });

            // Any existing security list is replaced; the scope list is empty, so required scopes
            // and roles do not appear in the document.
            operation.Security = new List<OpenApiSecurityRequirement>
            {
                new OpenApiSecurityRequirement
                {
                    [new OpenApiSecuritySchemeReference("Bearer", context.Document)] = new List<string>()
                }
            };
        }
    }
}
