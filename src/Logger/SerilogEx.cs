/*
 * Hooks Serilog into the web host. Sinks from configuration are combined with a console sink and
 * the same rolling log file that LogUtil uses. Request logging middleware can prefix each request
 * line with the client IP address.
 */
using Serilog;
using Serilog.AspNetCore;
using Serilog.Events;

namespace Framework.Core.Logger;

public static class SerilogEx {
    public static void AddLogger(this WebApplicationBuilder builder, Action<LoggerConfiguration>? onLoggerConfig = null, int retainedFileCountLimit = 14) {
	    // Sinks declared in configuration are added alongside the ones in code, not replaced by
	    // them.
	    builder.Host.UseSerilog((ctx, srv, lc) => {
		    lc.ReadFrom.Configuration(ctx.Configuration)
			             .ReadFrom.Services(srv)
                         .WriteTo.Console()                                 // Sinks, Serilog.Sinks.Console (p)
                            .Enrich.FromLogContext()                        // Enrich
                         .WriteTo.File(path:                                // Sinks, Serilog.Sinks.File (p)
                                        LogUtil.GetLogFile(),
                                        restrictedToMinimumLevel:   LogEventLevel.Verbose,
                                        outputTemplate:             "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                        fileSizeLimitBytes:         1024L * 1024 * 1024,
                                        retainedFileCountLimit:     retainedFileCountLimit,
                                        rollingInterval:            Serilog.RollingInterval.Day,
                                        rollOnFileSizeLimit:        true
                                    );
            // The callback runs last, after the built-in sinks and enrichers.
            if (onLoggerConfig != null)
                onLoggerConfig(lc);
	    }, writeToProviders: false, preserveStaticLogger: false);
    }
    public static void UseRequestLogger(this IApplicationBuilder app, bool bAddIP = true, Action<Serilog.AspNetCore.RequestLoggingOptions>? configureOptions = null) {
        app.UseSerilogRequestLogging((config) => {
            if (bAddIP) {
                // The prefix goes in front of whatever message template is current at this point.
                config.MessageTemplate      = "[IP={RemoteIpAddress}] " + config.MessageTemplate;
                config.EnrichDiagnosticContext = (diagCtx, httpCtx) =>
                        diagCtx.Set("RemoteIpAddress", Framework.Core.Controller.ControllerUtils.GetRemoteIPAddress(httpCtx));
            }

            // User options are applied after the IP setup, so assigning EnrichDiagnosticContext
            // here replaces the IP enricher.
            if (configureOptions != null)
                configureOptions(config);
        });
    }
}
