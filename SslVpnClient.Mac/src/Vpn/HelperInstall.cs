namespace SslVpnClient.Mac.Vpn;

/// <summary>
/// Fixed paths of the privileged helper install.
///
/// The privileged surface is a set of constant literals — NOT paths taken
/// from the connection model or the environment.
/// </summary>
internal static class HelperInstall
{
    /// <summary>The single, hardcoded privileged install root. Never parameterized.</summary>
    public const string Dir = "/Library/JALNEVO";

    /// <summary>The install root used by earlier versions.</summary>
    public const string LegacyDir = "/Library/OpenConnectGui";

    /// <summary>The basename of the VPN host executable.</summary>
    public const string VpnHostName = "jalnevo-vpnhost";

    /// <summary>The basename of the split-tunnel script inside Dir.</summary>
    public const string SplitScriptName = "jalnevo-vpnc-script";

    /// <summary>The source basename inside the app's installed script folder.</summary>
    public const string SplitScriptSource = "jalnevo-vpnc-script.sh";

    // THE FIXED PATHS — the privileged surface.
    public const string OcRun       = Dir + "/oc-run";
    /// <summary>
    /// The wrapper sits at the root of Dir, while the real binary with the same basename sits one
    /// level down in vpnhost, so the two paths never collide.
    /// </summary>
    public const string VpnHostWrap = Dir + "/" + VpnHostName;
    public const string VpnHostBinary = Dir + "/vpnhost/" + VpnHostName;
    /// <summary>
    /// The installed name drops the ".sh" suffix that SplitScriptSource carries in the app bundle.
    /// </summary>
    public const string SplitScript = Dir + "/" + SplitScriptName;
    public const string StockVpnc   = Dir + "/vpnc-script";
    public const string LibDir      = Dir + "/lib";
    /// <summary>
    /// Sudoers lives outside Dir, so removing Dir does not remove it.
    /// </summary>
    public const string Sudoers     = "/etc/sudoers.d/jalnevo";
    /// <summary>
    /// Paired with LegacyDir for cleaning up installs from earlier versions.
    /// </summary>
    public const string LegacySudoers = "/etc/sudoers.d/openconnect-gui";
}
