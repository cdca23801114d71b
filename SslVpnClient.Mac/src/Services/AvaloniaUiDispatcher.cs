/*
 * Forwards IUiDispatcher calls to Avalonia's UI thread, so shared code can check thread access and
 * queue actions there.
 */
using Avalonia.Threading;
using SslVpnClient.Abstractions;

namespace SslVpnClient.Mac.Services;

/// <summary>Avalonia <see cref="Dispatcher"/> 适配器。</summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
