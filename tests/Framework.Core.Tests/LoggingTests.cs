/*
 * Points the bootstrap logger and the app logger at one temporary folder, sends three requests,
 * and then reads every .log file. The checks cover the bootstrap line and the client address in
 * request lines. They also check that X-Forwarded-For replaces that address and that the swagger
 * path is left out by the framework filter.
 */
using Framework.Core.Logger;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Xunit;

namespace Framework.Core.Tests;

public class LoggingTests
{
    [Fact]
    public async Task Logger_WritesToTheRollingFile_RequestLinesCarryTheIp_FrameworkNoiseFiltered()
    {
        string sDir = Directory.CreateTempSubdirectory("fwcore-log-").FullName;
        LogUtil.Create(sDir);
        LogUtil.WriteInfo("bootstrap line");

        var builder = TestApp.CreateBuilder();
        builder.AddLogger(lc => lc.Filter.ByExcludingFramework());
        await using (var app = builder.Build())
        {
            app.UseRequestLogger();
            app.MapGet("/ping", () => "pong");
            app.MapGet("/swagger/x", () => "doc");
            var client = await app.ServeAsync();
            await client.GetStringAsync("/ping");
            await client.GetStringAsync("/swagger/x");
            var req = new HttpRequestMessage(HttpMethod.Get, "/ping?fwd");
            req.Headers.Add("X-Forwarded-For", "203.0.113.9");
            await client.SendAsync(req);
            // The app is stopped and the static Serilog logger is closed and flushed before any
            // file is read, so buffered lines are on disk.
            await app.StopAsync();
        }
        Log.CloseAndFlush();

        string sLog = string.Join("", Directory.GetFiles(sDir, "*.log").Select(File.ReadAllText));
        Assert.Contains("bootstrap line", sLog);
        Assert.Contains("[IP=127.0.0.1] HTTP GET /ping responded 200", sLog);
        Assert.Contains("[IP=203.0.113.9] HTTP GET /ping responded 200", sLog);
        Assert.DoesNotContain("HTTP GET /swagger/x responded", sLog);
    }
}
