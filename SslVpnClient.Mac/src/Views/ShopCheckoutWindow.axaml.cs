/*
 * Code-behind for the checkout window; it only loads its XAML layout.
 */
namespace SslVpnClient.Mac.Views;

public partial class ShopCheckoutWindow : FramelessWindow
{
    public ShopCheckoutWindow()
    {
        InitializeComponent();
    }
}
