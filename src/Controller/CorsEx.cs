/*
 * Registers two CORS policies and picks one when the middleware is added. The named policy allows
 * only the origins listed as children of the "CorsOrigins" configuration section, including
 * wildcard subdomain patterns, and it allows credentials. The default policy allows any origin but
 * does not allow credentials. AddCorsEx must run at service registration so that the policy
 * UseCorsEx selects exists.
 */
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Framework.Core.Controller
{
    public static class CorsEx
    {
        private const string CorsPolicy  = "AppCorsPolicy";
        private const string CorsOrigins = "CorsOrigins";

        public static void AddCorsEx(this IServiceCollection services, IConfiguration config)
        {
            services.AddCors(options =>
                             {
                                 options.AddPolicy(CorsPolicy,
                                                   builder =>
                                                       builder.SetIsOriginAllowedToAllowWildcardSubdomains()
                                                              .WithOrigins(config.GetSection(CorsOrigins).GetChildren().Select(x => x.Value).ToArray())
                                                              .AllowAnyMethod()
                                                              .AllowCredentials()
                                                              .AllowAnyHeader()
                                                              .Build()
                                                  );
                                 // The default policy is the one that bare UseCors() applies.
                                 options.AddDefaultPolicy(
                                                          policy =>
                                                              policy.AllowAnyOrigin()
                                                                    .AllowAnyMethod()
                                                                    .AllowAnyHeader()
                                                         );
                             }
                            );
        }

        public static void UseCorsEx(this IApplicationBuilder app, bool bIsDevelopment)
        {
            // Development uses the open default policy, and every other environment uses the
            // origin-restricted named policy.
            if (bIsDevelopment)
                app.UseCors();
            else
                app.UseCors(CorsPolicy);
        }
    }
}
