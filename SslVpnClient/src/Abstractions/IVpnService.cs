using SslVpnClient.Models;

namespace SslVpnClient.Abstractions;

/// <summary>VPN runner; the platform part starts the privileged helper.</summary>
public interface IVpnService
{
    VpnConnectionState State { get; }

    /// <summary>State and, for <see cref="VpnConnectionState.Error"/>, the error text.</summary>
    event Action<VpnConnectionState, string?>? StateChanged;

    /// <summary>One output line with its native level (0 error, 1 info).</summary>
    event Action<int, string>? OutputReceived;

    event Action<VpnStatistics>? StatisticsUpdated;

    Task ConnectAsync(VpnConnectOptions options, string username, string password, AppSettings settings);

    Task DisconnectAsync();

    /// <summary>Synchronous stop for process exit.</summary>
    void DisconnectNow();
}
