/*
 * Resolves the per-user config folder, creating it on every call, and derives the UI crash log
 * path inside it.
 */
namespace SslVpnClient.Services;

/// <summary>Per-user folders of the app.</summary>
public static class AppPaths
{
    /// <summary>ApplicationData/Company, created on demand.</summary>
    public static string GetConfigDirectory()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            AppInfo.Company);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string CrashUiPath => Path.Combine(GetConfigDirectory(), "crash-ui.log");
}
