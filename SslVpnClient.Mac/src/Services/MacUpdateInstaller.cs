/*
 * Downloads an update asset through the mirror client's DownloadVerifiedAsync into update.pkg
 * under the config directory's updates folder. It then passes that package to the macOS open
 * command to start the installer. DownloadAsync returns the path that LaunchInstaller expects, so
 * the caller runs them in that order.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using SslVpnClient.Abstractions;
using SslVpnClient.Services;
using SslVpnClient.Services.GitHub;

namespace SslVpnClient.Mac.Services;

/// <summary>
/// macOS 更新安装器：经 GitHub 镜像下载并校验 pkg 后再打开安装。
/// </summary>
public sealed class MacUpdateInstaller : IAppUpdateInstaller
{
    public const string HttpClientName = "GitHubReleaseDownload";

    private readonly GitHubMirrorClient _mirrors;
    private readonly ILogger<MacUpdateInstaller> _logger;

    public MacUpdateInstaller(GitHubMirrorClient mirrors, ILogger<MacUpdateInstaller> logger)
    {
        _mirrors = mirrors;
        _logger = logger;
    }

    public async Task<string> DownloadAsync(
        GitHubNsClientAsset asset,
        IProgress<(long Received, long Total)>? progress,
        CancellationToken cancellationToken = default)
    {
        var dir = Path.Combine(AppPaths.GetConfigDirectory(), "updates");
        Directory.CreateDirectory(dir);
        // Every download targets this same fixed file name, so each update reuses the one path
        // rather than keeping a file per version.
        var dest = Path.Combine(dir, "update.pkg");
        var file = await _mirrors.DownloadVerifiedAsync(asset, dest, progress, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("已下载安装包 {Path} ({Size} bytes)", file, new FileInfo(file).Length);
        return file;
    }

    public void LaunchInstaller(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("安装包不存在", path);

        var psi = new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        psi.ArgumentList.Add(path);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("无法启动安装程序");
        // Waits at most 8000 ms; if open is still running by then, the method returns as a success
        // without checking any exit code.
        if (!proc.WaitForExit(8000))
        {
            // 安装器已在前台拉起，主流程可退出当前版本。
            _logger.LogInformation("open 未在超时内退出，继续退出客户端 {Path}", path);
            return;
        }

        if (proc.ExitCode != 0)
        {
            // Standard error is read only after the process has exited; a blank message falls back
            // to text carrying the exit code, such as exit 1.
            var err = proc.StandardError.ReadToEnd();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(err)
                ? $"无法打开安装程序（exit {proc.ExitCode}）"
                : err.Trim());
        }
    }
}
