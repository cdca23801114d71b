namespace SslVpnClient.Models;

/// <summary>One statistics reply of the VPN process: counters since the tunnel came up.</summary>
public sealed record VpnStatistics(
    long RxPackets,
    long RxBytes,
    long TxPackets,
    long TxBytes,
    bool DtlsEstablished,
    string? TlsVersion,
    string? TlsCipher);
