/*
 * Supplies the app's name, company and a version string read from assembly metadata, which also
 * feeds the HTTP User-Agent.
 */
using System.Reflection;

namespace SslVpnClient.Services;
 
/// <summary>单一版本号来源。</summary>
public static class AppInfo
{
    public const string ProductName = "JALNEVO Client";
    public const string Company = "JALNEVO";
 
    /// <summary>当前应用版本，取程序集的 InformationalVersion（去掉 + 之后的部分），没有时取程序集版本。</summary>
    public static string Version
    {
        get
        {
            // Tries the informational version, then the three-part assembly version, then "0.0.0",
            // so the result is never null.
            var full = typeof(AppInfo).Assembly
                           .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                           ?.InformationalVersion
                       ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3)
                       ?? "0.0.0";
            // Cuts off everything from '+' on, so 1.4.0+abc123 becomes 1.4.0; a version without
            // '+' is returned whole.
            var plus = full.IndexOf('+');
            return plus < 0 ? full : full[..plus];
        }
    }
 
    /// <summary>app 发出的 HTTP User-Agent（版本从 Version 取，带 -macOS 后缀）。</summary>
    public static string UserAgent => $"VPS000Client/{Version}-macOS";
}
