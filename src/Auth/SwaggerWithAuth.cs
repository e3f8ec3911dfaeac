/*
 * Adds Swagger generation whose document declares a Bearer JWT scheme read from the Authorization
 * header.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;

namespace Framework.Core.Auth;

public static class SwaggerWithAuth {
    public static void AddSwaggerGenWithAuth(this IServiceCollection services, string sTitle, string sVersion) {
        services.AddSwaggerGen(c => {
            c.SwaggerDoc(sVersion, new OpenApiInfo { Title = sTitle, Version = sVersion });
            c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme {
                Name = "Authorization",
                Type = SecuritySchemeType.ApiKey,
                Scheme = "Bearer",
                BearerFormat = "JWT",
                In = ParameterLocation.Header,
                Description = "Enter 'Bearer' [space] and then your valid token in the text input below"
            });
            // JwtOperationFilter attaches security to the operations, because the definition alone
            // marks no operation as needing a token.
            c.OperationFilter<JwtOperationFilter>();
        });
    }
}
