/*
 * Defines where update releases live and the routes used to reach them. A route pairs an id with a
 * GitHubVia kind and, for prefix mirrors, the text placed in front of the GitHub URL. Default
 * holds twelve routes: Direct first, then ten prefix mirrors, then one kkgithub route.
 * GitHubUrlBuilder walks them in this order when expanding a URL. Every URL helper here builds on
 * the same owner and repository constants.
 */
namespace SslVpnClient.Services.GitHub;

public sealed record GitHubMirrorRoute(string Id, GitHubVia Via, string? Prefix = null);

public static class GitHubMirrorRoutes
{
    public const string Owner = "CYVIVEL";
    public const string Repo = "clients";
    // 最新 release 里的 manifest.json
    public const string LatestManifestUrl = $"https://github.com/{Owner}/{Repo}/releases/latest/download/manifest.json";
    /// <summary>
    /// Release list from the GitHub REST API, capped at 30 entries.
    /// </summary>
    public const string ReleasesListUrl = $"https://api.github.com/repos/{Owner}/{Repo}/releases?per_page=30";

    public static readonly GitHubMirrorRoute Direct = new("direct", GitHubVia.Direct);

    public static IReadOnlyList<GitHubMirrorRoute> Default { get; } =
    [
        Direct,
        new("ghproxy.net", GitHubVia.Prefix, "https://ghproxy.net/"),
        new("gh-proxy.com", GitHubVia.Prefix, "https://gh-proxy.com/"),
        new("mirror.ghproxy.com", GitHubVia.Prefix, "https://mirror.ghproxy.com/"),
        new("ghps.cc", GitHubVia.Prefix, "https://ghps.cc/"),
        new("ghfast.top", GitHubVia.Prefix, "https://ghfast.top/"),
        new("gh.llkk.cc", GitHubVia.Prefix, "https://gh.llkk.cc/"),
        new("hub.gitmirror.com", GitHubVia.Prefix, "https://hub.gitmirror.com/"),
        new("gh.ddlc.top", GitHubVia.Prefix, "https://gh.ddlc.top/"),
        new("gh.noki.icu", GitHubVia.Prefix, "https://gh.noki.icu/"),
        new("gh.sixyin.com", GitHubVia.Prefix, "https://gh.sixyin.com/"),
        new("kkgithub", GitHubVia.KkGithub, "https://kkgithub.com/")
    ];

    /// <summary>
    /// Labels are 1-based, so the top-ranked route at index 0 reads as route 1. The label carries
    /// no route id.
    /// </summary>
    public static string DisplayName(int rankIndex) => $"线路 {rankIndex + 1}";

    /// <summary>
    /// No blank check happens here, unlike ReleaseDownloadUrl.
    /// </summary>
    public static string TagManifestUrl(string tag) =>
        $"https://github.com/{Owner}/{Repo}/releases/download/{tag}/manifest.json";

    /// <summary>返回 GitHub Releases 资产直链；参数为空时返回空串。</summary>
    public static string ReleaseDownloadUrl(string tag, string filename)
    {
        // Whitespace-only values count as empty too.
        if (string.IsNullOrWhiteSpace(tag) || string.IsNullOrWhiteSpace(filename))
            return "";
        return $"https://github.com/{Owner}/{Repo}/releases/download/{tag}/{filename}";
    }

    public static string ReleaseHtmlUrl(string tag) =>
        $"https://github.com/{Owner}/{Repo}/releases/tag/{tag}";
}
