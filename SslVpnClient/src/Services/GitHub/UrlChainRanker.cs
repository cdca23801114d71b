/*
 * Stores the id of the last GitHub mirror route that worked in one text file under the config
 * directory, and maps that id back to a route from GitHubMirrorRoutes.Default on request. Each
 * recorded success overwrites the file.
 */
namespace SslVpnClient.Services.GitHub;

/// <summary>Remembers the GitHub route that last worked, in a small file.</summary>
public sealed class UrlChainRanker : IUrlChainRanker
{
    private static string FilePath => Path.Combine(AppPaths.GetConfigDirectory(), "github-route.txt");

    public async Task<GitHubMirrorRoute?> GetPreferredVersionRouteAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath))
            return null;
        var id = (await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false)).Trim();
        // An id that no default route carries yields null, the same result as a missing file.
        return GitHubMirrorRoutes.Default.FirstOrDefault(r => r.Id == id);
    }

    public Task RecordSuccessAsync(string routeId, CancellationToken cancellationToken) =>
        File.WriteAllTextAsync(FilePath, routeId, cancellationToken);
}
