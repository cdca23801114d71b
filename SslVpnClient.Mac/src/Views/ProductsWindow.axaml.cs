/*
 * Avalonia window code-behind where a left-button press drags the window and a click handler
 * closes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SslVpnClient.Mac.Views;

public partial class ProductsWindow : Window
{
    public ProductsWindow()
    {
        InitializeComponent();
    }

    private void OnDragMove(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Presses with other buttons are ignored, so they never start a move.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
        => Close();
}
