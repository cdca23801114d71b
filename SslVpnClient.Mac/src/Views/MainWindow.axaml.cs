using Avalonia.Controls;

namespace SslVpnClient.Mac.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the markup, whose compiled bindings expect a MainViewModel DataContext.
    /// </summary>
    public MainWindow() => InitializeComponent();
}
