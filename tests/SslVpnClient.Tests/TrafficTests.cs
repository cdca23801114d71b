/*
 * Tests how TrafficViewModel turns cumulative byte counters into rate samples, figures and
 * per-account history. Each test feeds VpnStatistics with given timestamps, so no live tunnel is
 * needed. The first sample of a session only sets a baseline, and each later one adds a
 * bits-per-second sample from the byte change. Samples older than four hours before the newest one
 * are dropped, and Save and Load keep a separate file for each portal and user.
 */
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Tests;

public sealed class TrafficTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0);

    /// <summary>
    /// Builds counters from byte totals; the first and third fields are a hundredth of them.
    /// </summary>
    private static VpnStatistics Stats(long rx, long tx, bool dtls = true) =>
        new(rx / 100, rx, tx / 100, tx, dtls, null, null);

    [Fact]
    public void FiguresFollowTheSamples()
    {
        var traffic = new TrafficViewModel();
        // Only sets the baseline. The next two calls add 1250 and 2500 bytes in one second each,
        // giving 10000 and 20000 bit/s, and the unchanged counter then gives 0.
        traffic.AddStatistics(Stats(0, 0), Start);
        traffic.AddStatistics(Stats(1250, 250), Start.AddSeconds(1));
        traffic.AddStatistics(Stats(3750, 500), Start.AddSeconds(2));
        traffic.AddStatistics(Stats(3750, 500), Start.AddSeconds(3));

        Assert.Equal([10000.0, 20000.0, 0.0], traffic.InboundSamples);
        Assert.Equal("0 bit/s", traffic.InboundNow);
        // The average of 10000, 20000 and 0 is 10000 bit/s, and the maximum is 20000; outbound is
        // 250 bytes a second, so 2000 at most.
        Assert.Equal("10.0 kbit/s", traffic.InboundAverage);
        Assert.Equal("20.0 kbit/s", traffic.InboundMax);
        Assert.Equal("2.0 kbit/s", traffic.OutboundMax);
        // 3750 bytes is about 3.66 KB, shown as 3.7 KB.
        Assert.Equal(AppLocalization.Current.Format("TotalTraffic", "↓ 3.7 KB · ↑ 500 B"), traffic.TotalsText);
        Assert.Equal(AppLocalization.Current.Format("ChartWindow", "00:00:02"), traffic.ElapsedText);
        Assert.Contains(AppLocalization.Current.T("MostlyUdp"), traffic.TunnelInfo);
    }

    [Fact]
    public void OldSamplesLeaveTheFourHourWindowAndANewSessionStartsABaseline()
    {
        var traffic = new TrafficViewModel();
        traffic.AddStatistics(Stats(0, 0), Start);
        traffic.AddStatistics(Stats(1000, 0), Start.AddSeconds(1));
        traffic.AddStatistics(Stats(2000, 0), Start.AddSeconds(2));
        // This sample is more than four hours after the one-second and two-second samples, so
        // those two leave the window and one sample is left.
        traffic.AddStatistics(Stats(3000, 0), Start.AddHours(4).AddSeconds(3));
        Assert.Single(traffic.InboundSamples);

        // A new session takes its next counters as a fresh baseline, so the smaller counter adds
        // no sample; the earlier sample is still within four hours.
        traffic.StartSession();
        traffic.AddStatistics(Stats(100, 0, dtls: false), Start.AddHours(5));
        Assert.Single(traffic.InboundSamples);
        Assert.Contains(AppLocalization.Current.T("MostlyTcp"), traffic.TunnelInfo);
    }

    [Fact]
    public void HistoryIsKeptPerAccountWithinTheWindowAndResetEmptiesIt()
    {
        // Points the config home at a fresh folder, so the account history files start empty.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestHost.NewFolder("cfg"));
        string PathFor(string user) => TrafficAccountStore.PathFor("http://10.77.0.1:8080", user);
        var now = DateTime.Now;
        var traffic = new TrafficViewModel();
        traffic.Load(PathFor("alice123"));
        traffic.ParseOutputLine("Connected to HTTPS on 10.77.1.1 with ciphersuite (TLS1.3)-(ECDHE-X25519)-(AES-256-GCM)");
        traffic.AddStatistics(Stats(0, 0), now.AddSeconds(-2));
        // 5000 bytes in one second gives 40000 bit/s, and that total is shown as 4.9 KB.
        traffic.AddStatistics(Stats(5000, 100), now.AddSeconds(-1));
        traffic.Save();

        // Another account's file loads with no samples, no protocol versions and no tunnel
        // packets.
        traffic.Load(PathFor("bob12345"));
        Assert.Empty(traffic.InboundSamples);
        Assert.Equal(("—", "—"), (traffic.TlsVersion, traffic.DtlsVersion));
        Assert.Contains(AppLocalization.Current.T("NoTunnelPackets"), traffic.TunnelInfo);

        var again = new TrafficViewModel();
        again.Load(PathFor("alice123"));
        Assert.Equal([40000.0], again.InboundSamples);
        Assert.Equal(AppLocalization.Current.Format("TotalTraffic", "↓ 4.9 KB · ↑ 100 B"), again.TotalsText);

        // Reset empties the stored history, so reloading the same account brings back nothing.
        again.Reset();
        again.Load(PathFor("alice123"));
        Assert.Empty(again.InboundSamples);
        Assert.Equal(AppLocalization.Current.Format("TotalTraffic", "↓ 0 B · ↑ 0 B"), again.TotalsText);

        // Traffic was last loaded for the second account; these five-hour-old samples fall outside
        // the window, so none survive saving and reloading.
        traffic.AddStatistics(Stats(0, 0), now.AddHours(-5));
        traffic.AddStatistics(Stats(5000, 100), now.AddHours(-5).AddSeconds(1));
        traffic.Save();
        traffic.Load(PathFor("bob12345"));
        Assert.Empty(traffic.InboundSamples);
    }
}
