/*
 * Code-behind that only loads this window's XAML layout on construction.
 */
namespace SslVpnClient.Mac.Views;

public partial class AlipayQrWindow : FramelessWindow
{
    public AlipayQrWindow()
    {
        InitializeComponent();
    }
}
