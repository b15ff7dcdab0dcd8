using Rennetor.Shared.Helpers;
using Serilog;

namespace Rennetor.Server.Logging;

/// <summary>
/// The server's Serilog set-up: one daily file under AppPaths.ServerData/Logs, capped in size so
/// the log can never grow without bound.
/// </summary>
public static class SerilogConfig
{
    public static void Configure()
    {
        var logDir = Path.Combine(AppPaths.ServerData, "Logs");
        Directory.CreateDirectory(logDir);
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(logDir, "server-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14)
            .CreateLogger();
        Log.Information("Rennetor Server logging started");
    }

    public static void CloseAndFlush() => Log.CloseAndFlush();
}
