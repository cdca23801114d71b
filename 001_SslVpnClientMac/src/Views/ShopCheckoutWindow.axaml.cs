using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SslVpnClient.Mac.Views;

public partial class ShopCheckoutWindow : Window
{
    public ShopCheckoutWindow()
    {
        InitializeComponent();
    }

    private void OnDragMove(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
