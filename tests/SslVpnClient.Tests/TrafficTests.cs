using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Tests;

public sealed class TrafficTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0);

    private static VpnStatistics Stats(long rx, long tx, bool dtls = true) =>
        new(rx / 100, rx, tx / 100, tx, dtls, null, null);

    [Fact]
    public void FiguresFollowTheSamples()
    {
        var traffic = new TrafficViewModel();
        traffic.AddStatistics(Stats(0, 0), Start);
        traffic.AddStatistics(Stats(1250, 250), Start.AddSeconds(1));
        traffic.AddStatistics(Stats(3750, 500), Start.AddSeconds(2));
        traffic.AddStatistics(Stats(3750, 500), Start.AddSeconds(3));

        Assert.Equal([10000.0, 20000.0, 0.0], traffic.InboundSamples);
        Assert.Equal("0 bit/s", traffic.InboundNow);
        Assert.Equal("10.0 kbit/s", traffic.InboundAverage);
        Assert.Equal("20.0 kbit/s", traffic.InboundMax);
        Assert.Equal("2.0 kbit/s", traffic.OutboundMax);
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
        traffic.AddStatistics(Stats(3000, 0), Start.AddHours(4).AddSeconds(3));
        Assert.Single(traffic.InboundSamples);

        traffic.StartSession();
        traffic.AddStatistics(Stats(100, 0, dtls: false), Start.AddHours(5));
        Assert.Single(traffic.InboundSamples);
        Assert.Contains(AppLocalization.Current.T("MostlyTcp"), traffic.TunnelInfo);
    }

    [Fact]
    public void HistoryIsKeptPerAccountAndResetEmptiesIt()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestHost.NewFolder("cfg"));
        var first = TrafficAccountStore.PathFor("http://10.77.0.1:8080", "alice123");
        var traffic = new TrafficViewModel();
        traffic.Load(first);
        traffic.AddStatistics(Stats(0, 0), Start);
        traffic.AddStatistics(Stats(5000, 100), Start.AddSeconds(1));
        traffic.Save();

        var other = new TrafficViewModel();
        other.Load(TrafficAccountStore.PathFor("http://10.77.0.1:8080", "bob12345"));
        Assert.Empty(other.InboundSamples);

        var again = new TrafficViewModel();
        again.Load(first);
        Assert.Equal([40000.0], again.InboundSamples);
        Assert.Equal(traffic.TotalsText, again.TotalsText);

        again.Reset();
        var afterReset = new TrafficViewModel();
        afterReset.Load(first);
        Assert.Empty(afterReset.InboundSamples);
        Assert.Equal(AppLocalization.Current.Format("TotalTraffic", "↓ 0 B · ↑ 0 B"), afterReset.TotalsText);
    }
}
