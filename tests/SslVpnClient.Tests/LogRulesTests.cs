/*
 * Checks how SessionLogService and VpnLogFilter turn native log lines into the user-facing
 * timeline, how one run's log reaches the next run, and the export header layout. DebugEnabled is
 * static and shared, so the first test sets it back to false in finally.
 */
using Avalonia.Headless.XUnit;
using SslVpnClient.Services;

namespace SslVpnClient.Tests;

public sealed class LogRulesTests
{
    private static string T(string key) => AppLocalization.Current.T(key);

    [AvaloniaFact]
    public void NormalModeKeepsTheShortTimelineAndDebugKeepsTheTrace()
    {
        var log = TestHost.Services("http://127.0.0.1:9").Get<SessionLogService>();
        VpnLogFilter.DebugEnabled = false;
        // A line is written and then cleared so the timeline starts empty, whatever the service
        // loaded.
        log.Append("Error", "an earlier line");
        log.Clear();
        try
        {
            log.Append("Info", "Attempting to connect to server 10.77.1.1:443");
            log.Append("Info", "Got CONNECT response: HTTP/1.1 200 CONNECTED");
            log.Append("Info", "Configured as 192.168.77.2, with SSL connected and DTLS in progress");
            log.Append("Info", "Configured as 192.168.77.2, with SSL connected and DTLS in progress");
            log.Append("Warning", "DTLS Dead Peer Detection detected dead peer!");
            log.Append("Error", "Failed to open HTTPS connection to 10.77.1.9\nsecond line");
            log.Append("Info", "User cancelled (SIGINT/SIGTERM); exiting.");
            // Each line starts with a nine-character time stamp such as "12:00:00 ", which is cut
            // off so only the text is compared.
            var lines = log.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l[9..]).ToArray();
            // In normal mode the seven appended lines become four entries, and the error keeps
            // only its first line behind the localized prefix.
            Assert.Equal([T("ConnectingNow"), T("ConnectSuccess"), "连接失败：Failed to open HTTPS connection to 10.77.1.9", T("Disconnected")], lines);

            VpnLogFilter.DebugEnabled = true;
            log.Clear();
            log.Append("Info", "Got CONNECT response: HTTP/1.1 200 CONNECTED");
            log.Append("Debug", "Configured as 192.168.77.2");
            log.Append("Warning", "DTLS Dead Peer Detection detected dead peer!");
            log.Append("Info", "POST https://10.77.1.1/auth");
            // Debug mode keeps two of the four lines, one of them the CONNECT response.
            Assert.Equal(2, log.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Contains("Got CONNECT response", log.Text);
        }
        finally
        {
            VpnLogFilter.DebugEnabled = false;
        }
    }

    [AvaloniaFact]
    public void TheLogShowsThePreviousSessionAndKeepsOnlyTheLastOne()
    {
        // All three services use this one folder, which is how one run's log reaches the next.
        var home = TestHost.NewFolder("cfg");
        var log = TestHost.Services("http://127.0.0.1:9", home).Get<SessionLogService>();
        log.Append("Error", "session one failed");
        // Flush writes the log out so the next service built on this folder can read it.
        log.Flush();

        var next = TestHost.Services("http://127.0.0.1:9", home).Get<SessionLogService>();
        Assert.Contains("session one failed", next.Text);
        next.Append("Error", "session two failed");
        next.Flush();

        var third = TestHost.Services("http://127.0.0.1:9", home).Get<SessionLogService>();
        Assert.Contains("session two failed", third.Text);
        // Only the previous session is kept: the third run sees the second session but not the
        // first.
        Assert.DoesNotContain("session one failed", third.Text);
    }

    [Fact]
    public void ExportPutsTheHeaderBeforeTheLog()
    {
        var text = LogExport.Compose("QuataLia", "1.2.3", "1.2.3.0", "14.5", "Mac", true, "12:00:00 line\n");
        var lines = text.Split('\n');
        // The first six lines are the header in fixed order, with true shown as on.
        Assert.Equal(["product: QuataLia", "version: 1.2.3", "build: 1.2.3.0", "os: 14.5", "model: Mac", "debug: on"], lines[..6]);
        // A blank line separates the header from the log, and the log keeps its trailing newline.
        Assert.EndsWith("\n\n12:00:00 line\n", text);
    }

    [Fact]
    public void MappedLevelsFollowTheMessage()
    {
        Assert.Equal("Info", VpnLogFilter.MapLevelName(0, "Connected to HTTPS on 10.77.1.1"));
        Assert.Equal("Warning", VpnLogFilter.MapLevelName(1, "Received server disconnect: 0 ''"));
        Assert.Equal("Error", VpnLogFilter.MapLevelName(0, "Failed to open HTTPS connection"));
        // A level-2 DTLS failure is not shown as native progress, and a null message maps to Error
        // and is not shown either.
        Assert.False(VpnLogFilter.ShouldDisplayNativeProgress(2, "Failed to connect DTLS"));
        Assert.Equal("Error", VpnLogFilter.MapLevelName(0, null));
        Assert.False(VpnLogFilter.ShouldDisplayNativeProgress(1, null));
    }
}
