/*
 * Loads the window's markup, drags the window on a left-button press and closes it from a click
 * handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SslVpnClient.Mac.Views;

public partial class DevicesWindow : Window
{
    public DevicesWindow()
    {
        InitializeComponent();
    }

    private void OnDragMove(object? sender, PointerPressedEventArgs e)
    {
        // Presses with other buttons do not move the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
