using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using SslVpnClient.Abstractions;

namespace SslVpnClient.Services;

/// <summary>
/// The session log the log window shows. Lines pass <see cref="VpnLogFilter.AcceptForUi"/>; the
/// previous session's session.log is loaded at start, and only this session's lines are written
/// back at exit. It is also the app's logging provider.
/// </summary>
public sealed class SessionLogService : ObservableObject, ILoggerProvider
{
    private readonly IUiDispatcher _dispatcher;
    private readonly StringBuilder _text = new();

    /// <summary>Where this session's lines begin: the previous session's are shown, not written again.</summary>
    private int _sessionStart;

    public SessionLogService(IUiDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        try
        {
            if (File.Exists(LogPath))
                _text.Append(File.ReadAllText(LogPath));
            _sessionStart = _text.Length;
        }
        catch (IOException)
        {
            // start with an empty log
        }
    }

    private static string LogPath => Path.Combine(AppPaths.GetConfigDirectory(), "session.log");

    public string Text
    {
        get
        {
            lock (_text)
                return _text.ToString();
        }
    }

    public void Append(string level, string message)
    {
        if (!VpnLogFilter.AcceptForUi(level, message, out var display))
            return;
        lock (_text)
            _text.Append(DateTime.Now.ToString("HH:mm:ss")).Append(' ').AppendLine(display);
        Changed();
    }

    public void Clear()
    {
        lock (_text)
        {
            _text.Clear();
            _sessionStart = 0;
        }

        Changed();
    }

    public void Flush()
    {
        lock (_text)
            File.WriteAllText(LogPath, _text.ToString(_sessionStart, _text.Length - _sessionStart));
    }

    private void Changed()
    {
        if (_dispatcher.CheckAccess())
            OnPropertyChanged(nameof(Text));
        else
            _dispatcher.Post(() => OnPropertyChanged(nameof(Text)));
    }

    public ILogger CreateLogger(string categoryName) => new SessionLogger(this);

    public void Dispose()
    {
    }

    private sealed class SessionLogger(SessionLogService owner) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            var level = logLevel switch
            {
                LogLevel.Trace => "Trace",
                LogLevel.Debug => "Debug",
                LogLevel.Information => "Info",
                LogLevel.Warning => "Warning",
                _ => "Error",
            };
            var message = formatter(state, exception);
            owner.Append(level, exception == null ? message : message + ": " + exception.Message);
        }
    }
}
