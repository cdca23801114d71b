namespace SslVpnClient.Services;

/// <summary>Appends unhandled exceptions to a file so a crash leaves a trace.</summary>
public static class CrashReport
{
    public static void Install(string path)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write(path, "Unhandled", e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => Write(path, "UnobservedTask", e.Exception);
    }

    private static void Write(string path, string kind, object? exception)
    {
        try
        {
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {kind}: {exception}{Environment.NewLine}");
        }
        catch
        {
            // nothing left to report to
        }
    }
}
