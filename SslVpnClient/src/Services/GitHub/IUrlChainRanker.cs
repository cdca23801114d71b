/*
 * Supplies a preferred mirror route, or null when there is none, and records which route id
 * succeeded.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SslVpnClient.Services.GitHub;

public interface IUrlChainRanker
{
    Task<GitHubMirrorRoute?> GetPreferredVersionRouteAsync(CancellationToken cancellationToken);

    Task RecordSuccessAsync(string routeId, CancellationToken cancellationToken);
}
