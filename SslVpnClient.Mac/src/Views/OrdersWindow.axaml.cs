/*
 * Code-behind for the orders window; it only loads its XAML layout.
 */
namespace SslVpnClient.Mac.Views;

public partial class OrdersWindow : FramelessWindow
{
    public OrdersWindow()
    {
        InitializeComponent();
    }
}
