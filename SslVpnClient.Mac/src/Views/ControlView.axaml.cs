using Avalonia.Controls;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Mac.Views;

public partial class ControlView : UserControl
{
    private VpnControlViewModel? _viewModel;

    public ControlView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Removing the handler from the model held before keeps one subscription, on the current
        // model only: an old model neither keeps this view alive nor runs it, and repeated
        // DataContext changes to the same instance never run the handler twice.
        if (_viewModel != null)
            _viewModel.FocusAccountRequested -= OnFocusAccountRequested;
        _viewModel = DataContext as VpnControlViewModel;
        if (DataContext is VpnControlViewModel vm)
        {
            vm.FocusAccountRequested += OnFocusAccountRequested;
        }
    }

    private void OnFocusAccountRequested()
    {
        // Posted to the UI thread because the event may be raised off it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Switch to account tab
            if (DataContext is VpnControlViewModel vm)
            {
                vm.SelectedHomeTab = 1;
            }
        });
    }
}
