namespace SslVpnClient.ViewModels;

/// <summary>One row of the devices window.</summary>
public sealed class DeviceItemViewModel
{
    public string Name { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
    public bool CanRemove { get; init; }
}
