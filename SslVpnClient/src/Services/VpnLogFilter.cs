/*
 * Decides which VPN log lines reach the UI and with what wording. Native numeric levels are turned
 * into level names by MapLevelName, and a known phrase in the message outranks the number.
 * AcceptForUi is the main entry: when DebugEnabled is set it defers to ShouldDisplayInUi,
 * otherwise it shows only ConciseLog milestone notes and shortened error lines. All phrase tests
 * go through ContainsAny, a case-insensitive substring match.
 */
using System;
using SslVpnClient.Models;

namespace SslVpnClient.Services;

/// <summary>Applies log filtering rules.</summary>
public static class VpnLogFilter
{
    public static bool DebugEnabled { get; set; }

    public static bool AcceptForUi(string? level, string? message, out string display)
    {
        // Set before any check so callers get a non-null string even when false is returned.
        display = message ?? "";
        if (string.IsNullOrWhiteSpace(message))
            return false;

        if (DebugEnabled)
            return ShouldDisplayInUi(level, message);

        // In non-debug mode display only milestone lines with concise copy.
        var note = ConciseLog.Note(message);
        if (note != null)
        {
            display = note;
            return true;
        }

        // Normal mode: do not show technical warnings (retry/disconnect/route/MTU, etc.).
        // openconnect errors are converted into one short failure line.
        if (level == "Error")
        {
            // Only the first line of a multi-line error is kept; a 120-character first line is cut
            // to its first 80 characters.
            var line = message.Split('\n', '\r')[0].Trim();
            if (line.Length > 80)
                line = line[..80];
            if (line.Length == 0)
                return false;
            // The prefix is skipped for lines that already read as a failure or disconnect, so
            // they do not get it twice.
            display = line.StartsWith("连接失败", StringComparison.Ordinal) || line.StartsWith("已断开", StringComparison.Ordinal)
                ? line
                : "连接失败：" + line;
            // A null from ConciseLog.Once becomes empty, which makes this call return false and
            // hides the line.
            display = ConciseLog.Once(display) ?? "";
            return display.Length > 0;
        }

        // Warnings, info and debug lines that are not milestones stay hidden in normal mode.
        return false;
    }

    public static string MapLevelName(int nativeLevel, string? message)
    {
        // Message text is checked before the native level, so a level-2 line containing "CSTP
        // connected" maps to Info rather than Debug.
        if (IsInformational(message))
            return "Info";
        if (IsWarning(message))
            return "Warning";

        // Zero or negative maps to Error, 1 to Info, and anything above 1 to Debug.
        return nativeLevel switch
        {
            <= 0 => "Error",
            1 => "Info",
            _ => "Debug"
        };
    }

    /// <summary>
    /// UI log gate: errors and warnings are shown, debug is hidden, milestone info shows by default.
    /// </summary>
    public static bool ShouldDisplayInUi(string? level, string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        // The noise test runs before the level test, so even an Error line containing "DPD" or
        // "route add" is hidden.
        if (IsNoise(message))
            return false;
        if (level == "Error" || level == "Warning")
            return true;
        if (level == "Debug" || level == "Trace")
            return false;
        return IsNotableInfo(message);
    }

    public static bool ShouldDisplayNativeProgress(int nativeLevel, string? message)
    {
        var level = MapLevelName(nativeLevel, message);
        // The native level must also be 0 or 1, so a level-2 line with "Falling back to SSL" maps
        // to Warning but is still not shown.
        return nativeLevel <= 1 && ShouldDisplayInUi(level, message);
    }

    private static bool IsNotableInfo(string? message)
    {
        return ContainsAny(message,
            "开始连接", "正在断开", "分流模式", "连接目标", "身份验证",
            "安全通道", "隧道已建立", "权限助手", "节点列表", "已载入缓存",
            "自动连接", "chnroutes", "CSTP connected", "Established DTLS",
            "DTLS handshake completed", "Got CONNECT response", "Connected to HTTPS",
            "Using TUN device", "模式=");
    }

    private static bool IsInformational(string? message)
    {
        return ContainsAny(message, "Got CONNECT response", "CSTP connected", "Established DTLS",
            "DTLS handshake completed", "Connected to HTTPS", "POST https://");
    }

    private static bool IsWarning(string? message)
    {
        if (ContainsAny(message, "Established DTLS", "DTLS handshake completed"))
            return false;
        return ContainsAny(message, "Received server disconnect", "DTLS Dead Peer",
            "DTLS Connection failed", "Failed to connect DTLS", "Falling back to SSL");
    }

    private static bool IsNoise(string? message)
    {
        return ContainsAny(message,
            "Drop oversized packet", "POST https://", "GET https://",
            "Set-Cookie", "Content-Type", "Content-Length", "<?xml", "<config",
            "Cookie:", "User-Agent", "SSL negotiation", "Detected MTU",
            "Keepalive", "DPD", "compression",
            "route add", "route delete", "route change", "Adding route",
            "Deleting route", "ip route", "/sbin/route", "RTM_",
            "euid=", "worker pid=", "openconnect pid=", "Avalonia-free",
            "Continue in background");
    }

    /// <summary>
    /// A null message matches nothing. Matching is a case-insensitive substring search.
    /// </summary>
    private static bool ContainsAny(string? message, params string[] needles)
    {
        if (message == null)
            return false;
        foreach (var n in needles)
            if (message.Contains(n, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
