/*
 * Runs one openconnect session at a time and turns its text output into connection states and
 * statistics. ConnectAsync starts the process under _gate and returns at once. A "Configured as"
 * line then means Connected and starts a one-second timer whose signals make the process print
 * statistics, which OnStdout hands to IsStatsReply. RequestStop sets _stopRequested before
 * signalling, so OnExited reports Disconnected; any other exit reports Error with the collected
 * output. Events fire on process and timer threads, not the UI thread.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SslVpnClient.Abstractions;
using SslVpnClient.Models;

namespace SslVpnClient.Mac.Vpn;

/// <summary>
/// Runs openconnect through the privileged helper (sudo -n oc-run …). Stdout lines are level 1,
/// stderr lines level 0 but for the prompts the app answers (level 1). Statistics come from the
/// process's reply to SIGUSR1 (SIGINFO on macOS).
/// </summary>
public sealed partial class OpenConnectVpnService : IVpnService, IDisposable
{
    private const int SigInt = 2;
    private static readonly int SigStats = OperatingSystem.IsMacOS() ? 29 : 10;

    /// <summary>
    /// The groups, in order, are RX packets, RX bytes, TX packets and TX bytes. For example, "RX:
    /// 10 packets (1500 B); TX: 4 packets (300 B)" yields 10, 1500, 4 and 300.
    /// </summary>
    private static readonly Regex RxTx = new(@"RX: (\d+) packets \((\d+) B\); TX: (\d+) packets \((\d+) B\)", RegexOptions.Compiled);
    private static readonly Regex Cipher = new(@"^SSL ciphersuite: \(TLS([\d.]+)\)-(\S+)", RegexOptions.Compiled);

    private readonly ILogger<OpenConnectVpnService> _logger;
    /// <summary>
    /// _gate serializes starting, stopping and clearing _process. _errorLines takes its own lock
    /// because stderr and exit callbacks reach it from other threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<string> _errorLines = new();
    private Process? _process;
    private Timer? _statsTimer;
    private bool _stopRequested;
    private string? _lastStdout;
    private bool _dtlsEstablished;
    private bool _acceptCertificate, _inCertificatePrompt;
    private string? _tlsVersion, _tlsCipher;

    public OpenConnectVpnService(ILogger<OpenConnectVpnService> logger)
    {
        _logger = logger;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => DisconnectNow();
    }

    public VpnConnectionState State { get; private set; }

    public event Action<VpnConnectionState, string?>? StateChanged;
    public event Action<int, string>? OutputReceived;
    public event Action<VpnStatistics>? StatisticsUpdated;

    [LibraryImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static partial int SendSignal(int pid, int signal);

    public Task ConnectAsync(VpnConnectOptions options, string username, string password, AppSettings settings)
    {
        lock (_gate)
        {
            if (_process is { HasExited: false })
                throw new InvalidOperationException("VPN already running");

            // sudo -n never prompts, so a missing sudo rule makes the start fail instead of
            // blocking on a terminal.
            var psi = new ProcessStartInfo("sudo")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var script = options.SplitTunnelEnabled ? HelperInstall.SplitScript : HelperInstall.StockVpnc;
            if (settings.KillSwitchEnabled)
                script += " kill-switch";
            var address = options.GatewayNodeAddress ?? string.Empty;
            foreach (var arg in new[]
                     {
                         "-n", HelperInstall.OcRun, "--protocol=anyconnect", "--user=" + username,
                         "--passwd-on-stdin", "--script=" + script,
                     })
                psi.ArgumentList.Add(arg);
            // With --non-inter, openconnect fails rather than asking about an untrusted
            // certificate. When certificate errors are ignored the flag is left out, and the "yes"
            // line written below answers that question.
            if (!settings.IgnoreCertificateErrors)
                psi.ArgumentList.Add("--non-inter");
            psi.ArgumentList.Add(address.Contains("://", StringComparison.Ordinal) ? address : "https://" + address);

            // Per-run state is reset before the process starts, because the handlers for the new
            // process read it at once.
            _stopRequested = false;
            _lastStdout = null;
            _dtlsEstablished = _inCertificatePrompt = false;
            _acceptCertificate = settings.IgnoreCertificateErrors;
            _tlsVersion = _tlsCipher = null;
            _errorLines.Clear();
            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) => OnStdout(e.Data);
            process.ErrorDataReceived += (_, e) => OnStderr(e.Data);
            process.Exited += (_, _) => OnExited(process);
            SetState(VpnConnectionState.Connecting, null);
            // _gate is still held here, so an early OnExited waits at its lock until _process
            // names this process, and its identity check then succeeds.
            process.Start();
            _process = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Stdin order matters: the password comes first for --passwd-on-stdin, then "yes" for
            // the certificate prompt.
            process.StandardInput.WriteLine(password);
            if (settings.IgnoreCertificateErrors)
                process.StandardInput.WriteLine("yes");
            process.StandardInput.Flush();
        }

        return Task.CompletedTask;
    }

    public async Task DisconnectAsync()
    {
        if (RequestStop() is not { } process)
            return;
        SetState(VpnConnectionState.Disconnecting, null);
        // Gives openconnect eight seconds to close the tunnel, then kills the whole process tree.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
        }
    }

    public void DisconnectNow()
    {
        if (RequestStop() is { } process && !process.WaitForExit(5000))
            process.Kill(entireProcessTree: true);
    }

    /// <summary>SIGINT to the helper (sudo relays it to openconnect); null when nothing runs.</summary>
    private Process? RequestStop()
    {
        lock (_gate)
        {
            if (_process is not { HasExited: false } process)
                return null;
            // Set before signalling, so OnExited treats the exit as requested and reports
            // Disconnected rather than Error.
            _stopRequested = true;
            SendSignal(process.Id, SigInt);
            return process;
        }
    }

    private void OnStdout(string? line)
    {
        if (line == null)
            return;
        // Statistics replies are swallowed only once the state is Connected. The first "Configured
        // as" line arrives while Connecting, so it falls through and sets Connected.
        if (State == VpnConnectionState.Connected && IsStatsReply(line))
            return;
        _lastStdout = line;
        OutputReceived?.Invoke(1, line);
        if (line.StartsWith("Configured as", StringComparison.Ordinal)
            || (State == VpnConnectionState.Reconnecting && line.Contains("CSTP connected", StringComparison.Ordinal)))
        {
            SetState(VpnConnectionState.Connected, null);
            // ??= keeps a single timer across reconnects. It first fires after one second, then
            // every second.
            _statsTimer ??= new Timer(_ => RequestStatistics(), null, 1000, 1000);
        }
        else if (State == VpnConnectionState.Connected && line.Contains("reconnect", StringComparison.OrdinalIgnoreCase))
        {
            // Any stdout line mentioning reconnect while Connected lands here. A later "CSTP
            // connected" or "Configured as" line returns the state to Connected.
            SetState(VpnConnectionState.Reconnecting, null);
        }
    }

    /// <summary>The reply to the statistics signal: parsed, not logged.</summary>
    private bool IsStatsReply(string line)
    {
        if (line.StartsWith("Configured as", StringComparison.Ordinal))
        {
            // The DTLS flag, like the TLS fields below, is stored so the RX/TX line of the same
            // reply can carry the most recent values in its event.
            _dtlsEstablished = line.Contains("DTLS established", StringComparison.Ordinal)
                               || line.Contains("DTLS connected", StringComparison.Ordinal);
            return true;
        }

        if (Cipher.Match(line) is { Success: true } cipher)
        {
            (_tlsVersion, _tlsCipher) = (cipher.Groups[1].Value, cipher.Groups[2].Value);
            return true;
        }

        if (RxTx.Match(line) is { Success: true } m)
        {
            StatisticsUpdated?.Invoke(new VpnStatistics(
                long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value),
                long.Parse(m.Groups[3].Value), long.Parse(m.Groups[4].Value),
                _dtlsEstablished, _tlsVersion, _tlsCipher));
            return true;
        }

        return line.StartsWith("Next SSL rekey", StringComparison.Ordinal)
               || line.StartsWith("Next DTLS rekey", StringComparison.Ordinal);
    }

    private void OnStderr(string? line)
    {
        if (line == null)
            return;
        lock (_errorLines)
            _errorLines.Add(line);
        OutputReceived?.Invoke(IsAnsweredPrompt(line) ? 1 : 0, line);
    }

    /// <summary>
    /// The prompts the app answers are not errors: user name and password, and the certificate
    /// question (from its first line to the question) when told to accept the certificate.
    /// </summary>
    private bool IsAnsweredPrompt(string line)
    {
        // With acceptance on, "Certificate from VPN server" sets the flag and each following line
        // counts as answered. The "Enter 'yes' to accept" line is still answered before the flag
        // clears. With acceptance off, the flag stays false.
        if (line.StartsWith("Certificate from VPN server", StringComparison.Ordinal))
            _inCertificatePrompt = _acceptCertificate;
        var answered = _inCertificatePrompt || line.StartsWith("Please enter your", StringComparison.Ordinal);
        if (line.StartsWith("Enter 'yes' to accept", StringComparison.Ordinal))
            _inCertificatePrompt = false;
        return answered;
    }

    private void RequestStatistics()
    {
        // Runs on the timer thread and signals only while Connected, so no statistics are
        // requested during a reconnect.
        if (_process is { HasExited: false } p && State == VpnConnectionState.Connected)
            SendSignal(p.Id, SigStats);
    }

    private void OnExited(Process process)
    {
        // The parameterless wait also drains the redirected output. All stderr lines and the last
        // stdout line are therefore collected before the error text is built.
        process.WaitForExit();
        _statsTimer?.Dispose();
        _statsTimer = null;
        lock (_gate)
        {
            if (_process != process)
                return;
            _process = null;
        }

        _logger.LogDebug("openconnect exited with {Code}", process.ExitCode);
        if (_stopRequested)
        {
            SetState(VpnConnectionState.Disconnected, null);
            return;
        }

        string error;
        // Blank lines are dropped. For example, stderr lines A and B with last stdout C give A, B
        // and C on three lines.
        lock (_errorLines)
            error = string.Join("\n", _errorLines.Append(_lastStdout ?? string.Empty).Where(l => l.Length > 0));
        SetState(VpnConnectionState.Error, error);
    }

    private void SetState(VpnConnectionState state, string? error)
    {
        State = state;
        StateChanged?.Invoke(state, error);
    }

    public void Dispose()
    {
        DisconnectNow();
        _statsTimer?.Dispose();
    }
}
