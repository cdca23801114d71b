/*
 * Backs a log window over a SessionLogService: it copies the log text to the clipboard, exports it
 * with version and hardware details, and clears it only after a second confirming click. The
 * session comes from the constructor, or else from DataContext. The confirmation flag is shared by
 * all handlers: Copy, Export and a completed Clear disarm it and restore the Clear button label.
 * For export, the shell commands are run synchronously, each falling back to a runtime value if it
 * fails.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SslVpnClient.Services;

namespace SslVpnClient.Mac.Views;

public partial class LogWindow : Window
{
    /// <summary>
    /// Null when the parameterless constructor is used, so handlers fall back to casting
    /// DataContext.
    /// </summary>
    private SessionLogService? _sessionLog;
    /// <summary>
    /// True after one Clear click; the next Clear click actually clears.
    /// </summary>
    private bool _confirmClear;

    public LogWindow()
    {
        InitializeComponent();
    }

    public LogWindow(SessionLogService sessionLog) : this()
    {
        _sessionLog = sessionLog;
        // Setting DataContext lets XAML bindings read the same session the handlers use.
        DataContext = sessionLog;
    }

    private async void Copy_Click(object? sender, RoutedEventArgs e)
    {
        _confirmClear = false;
        ResetClearButton();
        var session = _sessionLog ?? DataContext as SessionLogService;
        var text = session?.Text;
        var clipboard = Clipboard;
        // Nothing is copied when there is no clipboard or the log is null or empty.
        if (clipboard is not null && !string.IsNullOrEmpty(text))
            await clipboard.SetTextAsync(text);
    }

    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        _confirmClear = false;
        ResetClearButton();
        var session = _sessionLog ?? DataContext as SessionLogService;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = AppLocalization.Current.ExportLog,
            SuggestedFileName = $"jalnevo-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            DefaultExtension = "txt",
            FileTypeChoices =
            [
                new FilePickerFileType("Text")
                {
                    Patterns = ["*.txt"]
                }
            ]
        });
        // A cancelled picker returns null, so no file is created.
        if (file is null) return;

        // With no session, the export still writes the header with an empty body.
        var raw = session?.Text ?? "";
        var buildVer = BuildVersion();
        var osVer = MacOsVersion();
        var model = MacModel();
        var text = LogExport.Compose("QuataLia", AppInfo.Version, buildVer, osVer, model, VpnLogFilter.DebugEnabled, raw);

        // Disposal runs in reverse order, so the writer flushes before the stream closes.
        await using var stream = await file.OpenWriteAsync();
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(text);
    }

    private void Clear_Click(object? sender, RoutedEventArgs e)
    {
        // The first click only arms confirmation and relabels the button.
        if (!_confirmClear)
        {
            _confirmClear = true;
            if (ClearButton is not null)
                ClearButton.Content = AppLocalization.Current.ClearLogConfirm;
            return;
        }

        _confirmClear = false;
        ResetClearButton();
        var session = _sessionLog ?? DataContext as SessionLogService;
        session?.Clear();
    }

    private void ResetClearButton()
    {
        if (ClearButton is not null)
            ClearButton.Content = AppLocalization.Current.ClearLog;
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string BuildVersion()
    {
        // Falls back to AppInfo.Version when the assembly has no version.
        return typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? AppInfo.Version;
    }

    private static string MacOsVersion()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/sw_vers")
            {
                ArgumentList = { "-productVersion" },
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            // ReadToEnd waits until the process closes its output; Trim drops the trailing
            // newline.
            var output = proc?.StandardOutput.ReadToEnd().Trim();
            if (!string.IsNullOrWhiteSpace(output)) return output;
        }
        catch { }
        // Any exception or blank output ends up here, using the runtime's OS version.
        return Environment.OSVersion.Version.ToString();
    }

    private static string MacModel()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/sysctl")
            {
                ArgumentList = { "-n", "hw.model" },
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            var output = proc?.StandardOutput.ReadToEnd().Trim();
            if (!string.IsNullOrWhiteSpace(output)) return output;
        }
        catch { }
        // Used when sysctl fails or prints nothing.
        return "Mac";
    }
}
