/*
 * Downloads a release asset while reporting received and total counts, returns a path string, and
 * starts the installer from such a path.
 */
using System.Threading;
using System.Threading.Tasks;
using SslVpnClient.Services.GitHub;

namespace SslVpnClient.Abstractions;

public interface IAppUpdateInstaller
{
    Task<string> DownloadAsync(
        GitHubNsClientAsset asset,
        IProgress<(long Received, long Total)>? progress,
        CancellationToken cancellationToken = default);

    void LaunchInstaller(string path);
}
