using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SslVpnClient.Mac.Views;

/// <summary>
/// A secondary window without system decorations: its header bar drags it and its × closes it.
/// </summary>
public class FramelessWindow : Window
{
    protected void OnDragMove(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    protected void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
