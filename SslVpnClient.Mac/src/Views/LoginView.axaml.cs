/*
 * Code-behind for the login view; the constructor only loads its XAML.
 */
using Avalonia.Controls;

namespace SslVpnClient.Mac.Views;

public partial class LoginView : UserControl
{
    public LoginView() => InitializeComponent();
}
