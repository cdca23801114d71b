namespace SslVpnClient.Services;

/// <summary>The short timeline shown while debug is off: connecting, connected, reconnecting, disconnected.</summary>
public static class ConciseLog
{
    private static readonly object Gate = new();
    private static string? _last;

    /// <summary>Timeline text for a milestone line, null for any other line or a repeat.</summary>
    public static string? Note(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;
        var key = Has(message, "reconnect", "正在重连") ? "Reconnecting"
            : Has(message, "Received server disconnect", "Session terminated by server", "User cancelled", "已断开") ? "Disconnected"
            : Has(message, "Configured as", "CSTP connected", "隧道已建立") ? "ConnectSuccess"
            : Has(message, "Attempting to connect", "开始连接") ? "ConnectingNow"
            : null;
        return key == null ? null : Once(AppLocalization.Current.T(key));
    }

    /// <summary>Null when the same line was the last one let through.</summary>
    public static string? Once(string display)
    {
        lock (Gate)
        {
            if (display == _last)
                return null;
            _last = display;
            return display;
        }
    }

    private static bool Has(string message, params string[] needles) =>
        needles.Any(n => message.Contains(n, StringComparison.OrdinalIgnoreCase));
}
