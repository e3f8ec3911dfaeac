/*
 * Sets up Serilog and wraps its static logger. Create builds a bootstrap logger that writes to the
 * console and to a daily rolling file. GetLogFile works out the file path from the directory
 * Create stored, and SerilogEx's host setup reuses it. The filter extensions drop routine
 * successful request-log events, such as static framework assets and the root GET.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Reflection;

namespace Framework.Core.Logger;

public static class LogUtil {
	private static string? _sCustLogDir;                // c'tor: A path.Ext to the Custom Log Directory, a leading './' is relative to Application Directory

	/// <summary>
	/// The directory must be stored first, because GetLogFile, called while the sink is built,
	/// reads it.
	/// </summary>
	public static void Create(string? sLogDir = null, Action<LoggerConfiguration>? onLoggerConfig = null, int retainedFileCountLimit = 14) {
        _sCustLogDir = sLogDir;

        // Each file is capped at 1024³ = 1,073,741,824 bytes. Files roll daily and on reaching
        // that size, and only the newest retainedFileCountLimit files are kept.
        var c = new LoggerConfiguration()
		    .Enrich.FromLogContext()
		    .WriteTo.Console()
            .WriteTo.File(                              // File Sink
                path:                       GetLogFile(),
                    restrictedToMinimumLevel:   LogEventLevel.Verbose,
                    outputTemplate:             "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes:         1024L * 1024 * 1024,
                    retainedFileCountLimit:     retainedFileCountLimit,
                    rollingInterval:            Serilog.RollingInterval.Day,
                    rollOnFileSizeLimit:        true
                );

        // Bootstrap Logger of WebBuilder i.e. AddLogger
	    if (onLoggerConfig != null)
	        onLoggerConfig(c);
							// CreateBootstrapLogger gives a reloadable logger that the host's
							// UseSerilog setup can later replace.
							Log.Logger = c.CreateBootstrapLogger();
	}
    public static void WriteInfo(string msg) => Log.Information(msg);
    public static void WriteWarn(string msg) => Log.Warning(msg);
    public static void WriteErr(string msg)  => Log.Error(msg);
    public static void Close()               => Log.CloseAndFlush();

    /// <summary>
    /// The "-" before ".log" is where the rolling file sink inserts its period stamp.
    /// </summary>
    public static string GetLogFile() {
        string? sAppFile = Assembly.GetEntryAssembly()!.Location;

        if (_sCustLogDir != null) {
            if (!_sCustLogDir.StartsWith("./")) {                                            // c'tor: e.g. "log/Blaz" or "Blaz"
                // A relative directory without "./" resolves against the process's current
                // directory, not the application folder.
                return Path.Combine(_sCustLogDir, Path.GetFileNameWithoutExtension(sAppFile) + "-.log");

            } else {
                string sDir = Path.GetDirectoryName(sAppFile)!;                             // c'tor: e.g. "./../../log/Proj"
                string sLog = _sCustLogDir.Substring(2);                                    // Exclude './', without trailing '.log'

                // Each leading "../" drops one folder from the application directory. For example,
                // an app in /srv/app/bin with "./../../log/Proj" climbs twice to /srv and logs
                // under /srv/log/Proj.
                while (sLog.StartsWith("../")) {                                            // Move up parent directories up, 3: '../'.Length
                    sLog = sLog.Substring(3);
                    sDir = Path.GetDirectoryName(sDir)!;
                }

                // GetDirectoryName gives null once the climb passes the root, which would leave a
                // path relative to the current directory.
                if (sDir == null)
                    sDir = string.Empty;

                sDir = Path.Combine(sDir, sLog);
                return Path.Combine(sDir, Path.GetFileNameWithoutExtension(sAppFile) + "-.log");   // c'tor: Actual log filename Blaz-20250522.log
            }
        } else
            return Path.Combine(Path.GetDirectoryName(sAppFile)!, "logs", Path.GetFileNameWithoutExtension(sAppFile) + "-.log");
    }
    /// <summary>
    /// Excludes Information-level request events. These are successful 200 or 304 responses to
    /// framework asset paths and the root GET, plus 101 websocket upgrades on _blazor.
    /// </summary>
    public static LoggerConfiguration ByExcludingFramework(this Serilog.Configuration.LoggerFilterConfiguration pThis, bool bBlazor = true, bool bSwagger = true, bool bMudBlazor = true, bool bCSS = true) {
        List<string> arPaths = new List<string>();
        if (bBlazor) {
            arPaths.Add("_blazor");
            arPaths.Add("_framework");
            arPaths.Add("favicon.png");
        }
        if (bSwagger)
            arPaths.Add("swagger");

        if (bMudBlazor)
            arPaths.Add("MudBlazor");

        if (bCSS)
            arPaths.Add(".styles.css");

        return pThis.ByExcludingRequestPath(x => {
            if (x.Level.Level != LogEventLevel.Information)         // Ignore warnings, errors, fatals
                return false;

            // All other status codes, including 404 and 500, stay logged.
            if ((x.StatusCode != 200) && (x.StatusCode != 304)) {   // Only responses w/ code 200 or 304
                if (   (bBlazor)
                    && (x.StatusCode == 101)
                    && (x.RequestPath.Contains("_blazor")))
                    return true;                                    // As _blazor is a websocket server and creates an _blazor connection which is 101 and with a trailing GET which is 200
                else
                    return false;
            }

            // Matching is by substring anywhere in the path, so any path containing "swagger" is
            // dropped too.
            if (arPaths.Any(y => x.RequestPath.Contains(y)))        // Exclude requests to Static Blazor web assets and folders holdng library elements
                return true;                                        // Will be skipped by logging

            if ((x.RequestPath == "/") && (x.RequestMethod == "GET"))
                return true;                                        // e.g. UseRequestLogger Host request

            return false;
        });
    }
    /// <summary>
    /// Events lacking any of the three request properties are never excluded by this filter.
    /// </summary>
    public static LoggerConfiguration ByExcludingRequestPath(this Serilog.Configuration.LoggerFilterConfiguration pThis, Func<(string RequestPath, string RequestMethod, int StatusCode, Serilog.Events.LogEvent Level), bool> onPredicate) {
        return pThis.ByExcluding(x => {
            if (!x.Properties.TryGetValue("RequestPath", out LogEventPropertyValue? objPath))       // UseSerilogRequestLogging default message includes this param
                return false;

            if (!x.Properties.TryGetValue("RequestMethod", out LogEventPropertyValue? objMethod))
                return false;

            if (!x.Properties.TryGetValue("StatusCode", out LogEventPropertyValue? objStatus))
                return false;

            // The "l" format renders the string values without surrounding quotes.
            string    sPath  = objPath.ToString("l", null);
            string    sMethod= objMethod.ToString("l", null);
            string    sStatus= objStatus.ToString()!;
            // A status that does not parse leaves 0, which the framework filter treats as a
            // non-success code.
            Int32.TryParse(sStatus, out int nStatus);

            if (onPredicate((sPath, sMethod, nStatus, x)))
                return true;

            return false;
        });
    }
}
