/*
 * Turns the cumulative byte counters of successive VpnStatistics replies into bit-per-second
 * samples and keeps those within Window. From them it exposes the current, average and peak rates,
 * the totals and the tunnel details as formatted text. TLS and DTLS versions and ciphers come from
 * the statistics and from VPN output lines matched by regex. Load binds the view model to an
 * account's JSON file and Save writes back to it. StartSession marks the next reply as a baseline,
 * and Reset clears everything. Every change raises a notice for all properties.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using SslVpnClient.Models;
using SslVpnClient.Services;

namespace SslVpnClient.ViewModels;

/// <summary>
/// Bandwidth of the tunnel: one sample a second from the VPN statistics, the last 4 hours kept,
/// saved per account so the chart survives a disconnect and a restart.
/// </summary>
public partial class TrafficViewModel : ObservableObject
{
    /// <summary>
    /// Samples older than this, measured from the newest time, are dropped both when a sample is
    /// added and when a file is loaded.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(4);

    /// <summary>
    /// Group 1 captures the version digits after "TLS", and group 2 captures the cipher up to the
    /// next whitespace.
    /// </summary>
    private static readonly Regex TlsLine = new(@"Connected to HTTPS on .*?with ciphersuite \(TLS([\d.]+)\)-(\S+)", RegexOptions.Compiled);
    /// <summary>
    /// The cipher group is lazy and followed by an optional dot before the end, so a full stop that
    /// ends the line is not taken into the cipher.
    /// </summary>
    private static readonly Regex DtlsLine = new(@"Established DTLS connection.*?Ciphersuite \(DTLS([\d.]+)\)-(\S+?)\.?$", RegexOptions.Compiled);

    private readonly List<Sample> _samples = new();
    private VpnStatistics? _previous;
    private DateTime _previousAt;
    private long _rxTotal;
    private long _txTotal;
    private long _packets;
    private bool _dtls;

    [ObservableProperty] private string _tlsVersion = "—";
    [ObservableProperty] private string _tlsCipher = string.Empty;
    [ObservableProperty] private string _dtlsVersion = "—";
    [ObservableProperty] private string _dtlsCipher = string.Empty;

    private sealed record Sample(DateTime At, double InBps, double OutBps);

    /// <summary>
    /// Each sample is stored as [Unix milliseconds, inbound, outbound] together with the byte
    /// totals; packet counts and ciphers are not saved.
    /// </summary>
    private sealed record Saved(List<double[]> Samples, long Rx, long Tx);

    public string? FilePath { get; private set; }

    /// <summary>
    /// The property returns a fresh array on each read, so the chart gets a snapshot that later
    /// samples do not change.
    /// </summary>
    public IReadOnlyList<double> InboundSamples => _samples.Select(s => s.InBps).ToArray();
    public IReadOnlyList<double> OutboundSamples => _samples.Select(s => s.OutBps).ToArray();

    /// <summary>
    /// Shows the span from the first to the last kept sample. The hh format drops whole days, which
    /// the four-hour Window never reaches.
    /// </summary>
    public string ElapsedText => AppLocalization.Current.Format("ChartWindow",
        _samples.Count == 0 ? "00:00:00" : (_samples[^1].At - _samples[0].At).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));

    public string InboundNow => Rate(_samples.Count == 0 ? 0 : _samples[^1].InBps);
    public string InboundAverage => Rate(_samples.Count == 0 ? 0 : _samples.Average(s => s.InBps));
    public string InboundMax => Rate(_samples.Count == 0 ? 0 : _samples.Max(s => s.InBps));
    public string OutboundNow => Rate(_samples.Count == 0 ? 0 : _samples[^1].OutBps);
    public string OutboundAverage => Rate(_samples.Count == 0 ? 0 : _samples.Average(s => s.OutBps));
    public string OutboundMax => Rate(_samples.Count == 0 ? 0 : _samples.Max(s => s.OutBps));

    public string TotalsText => AppLocalization.Current.Format("TotalTraffic", $"↓ {Bytes(_rxTotal)} · ↑ {Bytes(_txTotal)}");

    public string TunnelInfo
    {
        get
        {
            var L = AppLocalization.Current;
            // The carrier text comes from whether DTLS was established in the latest reply, unless
            // that reply counted no packets.
            var carrier = _packets == 0 ? L.T("NoTunnelPackets") : L.T(_dtls ? "MostlyUdp" : "MostlyTcp");
            return $"{L.T("ProtocolPackets")}: {_packets} {L.T("PacketsUnit")} · {carrier}";
        }
    }

    /// <summary>Adds the bit rates since the previous reply; counters that went back start a new baseline.</summary>
    public void AddStatistics(VpnStatistics stats, DateTime now)
    {
        var prev = _previous;
        _previous = stats;
        // The interval is measured between the caller's timestamps, not by a clock read here.
        var seconds = (now - _previousAt).TotalSeconds;
        _previousAt = now;
        _dtls = stats.DtlsEstablished;
        _packets = stats.RxPackets + stats.TxPackets;
        // The statistics overwrite the TLS text only when they carry a version. DTLS details come
        // only from output lines.
        if (stats.TlsVersion != null)
        {
            TlsVersion = stats.TlsVersion;
            TlsCipher = stats.TlsCipher ?? string.Empty;
        }
        // No sample is taken on the first reply after StartSession, Load or Reset, on a
        // non-positive interval, or when a counter went down. That reply only becomes the new
        // baseline, and notices still go out for the packets and TLS text.
        if (prev == null || seconds <= 0 || stats.RxBytes < prev.RxBytes || stats.TxBytes < prev.TxBytes)
        {
            Changed();
            return;
        }

        var rx = stats.RxBytes - prev.RxBytes;
        var tx = stats.TxBytes - prev.TxBytes;
        _rxTotal += rx;
        _txTotal += tx;
        // For example, 250,000 bytes received over 2 s give 250000 × 8 / 2 = 1,000,000 bit/s,
        // which Rate shows as "1.0 Mbit/s".
        _samples.Add(new Sample(now, rx * 8 / seconds, tx * 8 / seconds));
        _samples.RemoveAll(s => now - s.At > Window);
        Changed();
    }

    /// <summary>Reads the TLS and DTLS version and cipher from the VPN output.</summary>
    public void ParseOutputLine(string line)
    {
        // TLS is tested first, and a line updates at most one of the two pairs.
        if (TlsLine.Match(line) is { Success: true } tls)
        {
            TlsVersion = tls.Groups[1].Value;
            TlsCipher = tls.Groups[2].Value;
        }
        else if (DtlsLine.Match(line) is { Success: true } dtls)
        {
            DtlsVersion = dtls.Groups[1].Value;
            DtlsCipher = dtls.Groups[2].Value;
        }
    }

    /// <summary>A new connection: the next reply is a baseline, not a jump.</summary>
    public void StartSession() => _previous = null;

    /// <summary>
    /// The TLS and DTLS texts are kept. The emptied state is written to the loaded file, if there
    /// is one.
    /// </summary>
    public void Reset()
    {
        _samples.Clear();
        _rxTotal = _txTotal = _packets = 0;
        _previous = null;
        Changed();
        Save();
    }

    /// <summary>
    /// FilePath is set before reading, so a missing or unreadable file still becomes the target of
    /// the next Save. IO and JSON errors leave everything empty, TLS texts included.
    /// </summary>
    public void Load(string path)
    {
        FilePath = path;
        _samples.Clear();
        _rxTotal = _txTotal = _packets = 0;
        _dtls = false;
        (TlsVersion, TlsCipher, DtlsVersion, DtlsCipher) = ("—", string.Empty, "—", string.Empty);
        _previous = null;
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) is { } saved)
            {
                // Stored timestamps are UTC milliseconds and are converted back to local time to
                // match the samples that AddStatistics records.
                _samples.AddRange(saved.Samples.Select(s => new Sample(DateTimeOffset.FromUnixTimeMilliseconds((long)s[0]).LocalDateTime, s[1], s[2])));
                // Staleness here is measured from the current time. After more than four hours
                // away, no samples survive, while the totals do.
                _samples.RemoveAll(s => DateTime.Now - s.At > Window);
                _rxTotal = saved.Rx;
                _txTotal = saved.Tx;
            }
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            // start empty
        }

        Changed();
    }

    public void Save()
    {
        if (FilePath == null)
            return;
        // Local sample times are converted to Unix milliseconds, so the file keeps one absolute
        // instant per sample.
        var saved = new Saved(_samples.Select(s => new[] { new DateTimeOffset(s.At).ToUnixTimeMilliseconds(), s.InBps, s.OutBps }).ToList(), _rxTotal, _txTotal);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(saved));
    }

    public void Refresh() => Changed();

    private void Changed() => OnPropertyChanged(string.Empty);

    public static string Rate(double bitsPerSecond) =>
        Scale(bitsPerSecond, 1000, ["bit/s", "kbit/s", "Mbit/s", "Gbit/s"]);

    public static string Bytes(double bytes) => Scale(bytes, 1024, ["B", "KB", "MB", "GB", "TB"]);

    /// <summary>
    /// Divides by step while the value is at least step and a larger unit remains. Unit 0 shows no
    /// decimals and larger units show one. For example, Bytes(1536) gives 1536 / 1024 = "1.5 KB".
    /// </summary>
    private static string Scale(double value, double step, string[] units)
    {
        var unit = 0;
        while (value >= step && unit < units.Length - 1)
        {
            value /= step;
            unit++;
        }

        return value.ToString(unit == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }
}
