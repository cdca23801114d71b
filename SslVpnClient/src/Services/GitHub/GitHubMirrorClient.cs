/*
 * Finds and downloads macOS updates from GitHub releases, trying several mirror routes for every
 * request. GetLatestMacReleaseAsync reads the release list, picks the highest macos-v version,
 * then reads that tag's manifest for the first .pkg entry. DownloadVerifiedAsync streams that
 * package to a .part file. Both go through ForEachCandidateAsync, which moves on past network,
 * timeout and verification errors.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SslVpnClient.Services.GitHub;

/// <summary>The installer package of a macOS release, as its manifest.json lists it.</summary>
public sealed record GitHubNsClientAsset(string Name, string DownloadUrl, string Sha256, long Size);

/// <summary>The newest macos-v* release; Asset is null when its manifest lists no .pkg.</summary>
public sealed record GitHubMacRelease(string Tag, Version Version, GitHubNsClientAsset? Asset);

/// <summary>No GitHub route answered.</summary>
public sealed class GitHubAllRoutesFailedException(Exception? inner)
    : Exception("all GitHub routes failed", inner);

/// <summary>
/// The update feed: GitHub releases reached through the mirror routes, the preferred route first.
/// </summary>
public sealed class GitHubMirrorClient
{
    private const string TagPrefix = "macos-v";
    private readonly HttpClient _http;
    private readonly IUrlChainRanker _ranker;
    private readonly ILogger<GitHubMirrorClient> _logger;

    public GitHubMirrorClient(HttpClient http, IUrlChainRanker ranker, ILogger<GitHubMirrorClient> logger)
    {
        _http = http;
        _ranker = ranker;
        _logger = logger;
    }

    public async Task<GitHubMacRelease?> GetLatestMacReleaseAsync(CancellationToken cancellationToken)
    {
        var list = await GetStringAsync(GitHubMirrorRoutes.ReleasesListUrl, cancellationToken).ConfigureAwait(false);
        using var releases = JsonDocument.Parse(list);
        // Drafts are skipped and versions compare numerically, so macos-v1.10.0 beats
        // macos-v1.9.0, unlike in a string sort. Tags whose suffix is not a version are dropped.
        var newest = releases.RootElement.EnumerateArray()
            .Where(r => !(r.TryGetProperty("draft", out var d) && d.GetBoolean()))
            .Select(r => r.GetProperty("tag_name").GetString() ?? string.Empty)
            .Where(t => t.StartsWith(TagPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(t => (Tag: t, Version: Version.TryParse(t[TagPrefix.Length..], out var v) ? v : null))
            .Where(t => t.Version != null)
            .MaxBy(t => t.Version);
        if (newest.Tag == null)
            return null;

        var manifestText = await GetStringAsync(GitHubMirrorRoutes.TagManifestUrl(newest.Tag), cancellationToken)
            .ConfigureAwait(false);
        using var manifest = JsonDocument.Parse(manifestText);
        GitHubNsClientAsset? asset = null;
        // Only the first .pkg file counts; with no files array or no .pkg entry, Asset stays null.
        if (manifest.RootElement.TryGetProperty("files", out var files))
        {
            foreach (var f in files.EnumerateArray())
            {
                var name = f.GetProperty("name").GetString() ?? string.Empty;
                if (!name.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A missing or empty url falls back to the standard release download URL for this
                // tag and file name.
                var url = f.TryGetProperty("url", out var u) && u.GetString() is { Length: > 0 } given
                    ? given
                    : GitHubMirrorRoutes.ReleaseDownloadUrl(newest.Tag, name);
                // A missing sha256 leaves an empty string, which no computed hash matches, so such
                // an asset never passes verification. A missing size becomes 0, which skips the
                // size check.
                asset = new GitHubNsClientAsset(
                    name,
                    url,
                    f.TryGetProperty("sha256", out var sha) ? sha.GetString() ?? string.Empty : string.Empty,
                    f.TryGetProperty("size", out var size) ? size.GetInt64() : 0);
                break;
            }
        }

        return new GitHubMacRelease(newest.Tag, newest.Version!, asset);
    }

    /// <summary>Downloads to a temp file, checks size and SHA-256, then moves it to dest.</summary>
    public async Task<string> DownloadVerifiedAsync(
        GitHubNsClientAsset asset,
        string dest,
        IProgress<(long Received, long Total)>? progress,
        CancellationToken cancellationToken)
    {
        // Each attempt recreates the same .part file with File.Create, so a partial file from a
        // failed route is overwritten rather than appended to.
        var part = dest + ".part";
        await ForEachCandidateAsync(asset.DownloadUrl, async url =>
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Without a Content-Length header, the manifest size serves as the progress total;
            // that is 0 when it too is unknown.
            var total = response.Content.Headers.ContentLength ?? asset.Size;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var file = File.Create(part))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;
                    progress?.Report((received, total));
                }
            }

            // Verification runs inside the attempt, so a corrupt download from one route moves on
            // to the next route.
            await VerifyAsync(part, asset, cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
        File.Move(part, dest, overwrite: true);
        return dest;
    }

    private static async Task VerifyAsync(string path, GitHubNsClientAsset asset, CancellationToken cancellationToken)
    {
        var length = new FileInfo(path).Length;
        if (asset.Size > 0 && length != asset.Size)
            throw new InvalidDataException($"size {length} != {asset.Size}");
        await using var stream = File.OpenRead(path);
        // Convert.ToHexString produces uppercase, hence the case-insensitive compare against the
        // trimmed manifest value.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        if (!hash.Equals(asset.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("sha256 mismatch");
    }

    private Task<string> GetStringAsync(string url, CancellationToken cancellationToken) =>
        ForEachCandidateAsync(url, u => _http.GetStringAsync(u, cancellationToken), cancellationToken);

    /// <summary>
    /// Tries each candidate URL, the ranker's preferred route first, and records the route that
    /// worked. A download that failed verification is rethrown; otherwise every route failed.
    /// </summary>
    private async Task<T> ForEachCandidateAsync<T>(string url, Func<string, Task<T>> attempt, CancellationToken cancellationToken)
    {
        var preferred = await _ranker.GetPreferredVersionRouteAsync(cancellationToken).ConfigureAwait(false);
        // The preferred route, when there is one, is placed ahead of the defaults in the list
        // given to OrderForDownload.
        var ranked = preferred == null ? GitHubMirrorRoutes.Default : [preferred, .. GitHubMirrorRoutes.Default];
        Exception? last = null;
        foreach (var candidate in GitHubUrlBuilder.OrderForDownload(url, ranked))
        {
            try
            {
                var result = await attempt(candidate).ConfigureAwait(false);
                // Success is recorded only when the candidate equals the URL that one of the
                // default routes would produce.
                var route = GitHubMirrorRoutes.Default.FirstOrDefault(r => GitHubUrlBuilder.Apply(url, r) == candidate);
                if (route != null)
                    await _ranker.RecordSuccessAsync(route.Id, cancellationToken).ConfigureAwait(false);
                return result;
            }
            catch (Exception e) when (e is HttpRequestException or InvalidDataException
                                          or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Nothing is caught once the token is cancelled. A TaskCanceledException without
                // cancellation, as from an HttpClient timeout, moves on to the next route.
                _logger.LogDebug("GitHub route failed {Url}: {Error}", candidate, e.Message);
                // Once a verification failure is seen, it is kept over any later network errors.
                if (last is not InvalidDataException)
                    last = e;
            }
        }

        // For example, if route A fails the hash check and route B times out, the
        // InvalidDataException from A is thrown, not GitHubAllRoutesFailedException.
        throw last is InvalidDataException ? last : new GitHubAllRoutesFailedException(last);
    }
}
