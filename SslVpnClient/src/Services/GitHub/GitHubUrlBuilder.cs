/*
 * Turns a GitHub URL into an ordered list of download candidates and maps mirror URLs back to
 * their GitHub origin. IsGitHubOrigin is the gate throughout: it passes only https URLs without
 * user info that begin with one of the allowed GitHub hosts. Expand applies every default route to
 * the origin. OrderForDownload places caller-ranked routes first and then the rest, and both drop
 * duplicates. A final filter sends each candidate back through TryUnwrap, so a URL survives only
 * if its embedded origin is again a GitHub origin.
 */
namespace SslVpnClient.Services.GitHub;

/// <summary>
/// 将 GitHub 原生 URL 展开为多条候选加速地址。
/// 原生 URL 始终排在候选列表首位，镜像永远是「额外出口」而非替换。
/// </summary>
public static class GitHubUrlBuilder
{
    /// <summary>
    /// Entries are matched as case-insensitive prefixes of the trimmed URL. The trailing slash in
    /// each one keeps a longer host name that merely starts with an allowed host from passing.
    /// </summary>
    private static readonly string[] AllowedOrigins =
    [
        "https://github.com/",
        "https://api.github.com/",
        "https://objects.githubusercontent.com/",
        "https://release-assets.githubusercontent.com/",
        "https://github-releases.githubusercontent.com/",
        "https://raw.githubusercontent.com/",
    ];

    public static bool IsGitHubOrigin(string? url)
    {
        // Plain http is refused up front. A URL carrying user info is refused even when its host
        // is on the list.
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return false;
        var trimmed = url.Trim();
        if (!TryParseHttps(trimmed, out var uri) || !string.IsNullOrEmpty(uri.UserInfo))
            return false;
        return AllowedOrigins.Any(origin =>
            trimmed.StartsWith(origin, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 返回按默认顺序排列的候选（原生 + 全部镜像 + jsdelivr）。
    /// 下载 / 拉 manifest 时请改用 <see cref="OrderForDownload"/>。
    /// </summary>
    public static IReadOnlyList<string> Expand(string? originUrl, bool includeJsDelivrForRaw = true)
    {
        if (!IsGitHubOrigin(originUrl))
            return Array.Empty<string>();

        // The origin is trimmed once so that it and every candidate built from it share the same
        // text, which the ordinal duplicate check depends on.
        originUrl = originUrl!.Trim();
        var urls = new List<string> { originUrl };

        // The Direct route yields the origin itself and is dropped as a duplicate. Routes that
        // cannot handle this origin give null and are skipped; the kkgithub route, for example,
        // skips anything not on github.com.
        foreach (var route in GitHubMirrorRoutes.Default)
        {
            var candidate = Apply(originUrl, route);
            if (!string.IsNullOrWhiteSpace(candidate) &&
                !urls.Contains(candidate, StringComparer.Ordinal))
                urls.Add(candidate);
        }

        // Only raw.githubusercontent.com origins with owner, repo and a ref produce a jsDelivr
        // candidate, and it always goes last.
        if (includeJsDelivrForRaw && TryToJsDelivr(originUrl, out var jsdelivr))
        {
            if (!urls.Contains(jsdelivr, StringComparer.Ordinal))
                urls.Add(jsdelivr);
        }

        return urls;
    }

    public static string? Apply(string? originUrl, GitHubMirrorRoute route)
    {
        if (!IsGitHubOrigin(originUrl))
            return null;
        originUrl = originUrl!.Trim();
        // Default has no JsDelivr route, so that branch only runs when a caller passes one in the
        // ranked list.
        return route.Via switch
        {
            GitHubVia.Direct => originUrl,
            GitHubVia.Prefix => WrapPrefix(originUrl, route.Prefix),
            GitHubVia.KkGithub => ToKkGithub(originUrl),
            GitHubVia.JsDelivr => TryToJsDelivr(originUrl, out var j) ? j : null,
            _ => null,
        };
    }

    public static bool IsAllowedWrappedUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return false;
        // This accepts plain GitHub origins as well as mirror forms, as long as unwrapping ends at
        // a GitHub origin.
        return TryUnwrap(url, out var origin) && IsGitHubOrigin(origin);
    }

    public static bool TryUnwrap(string? url, out string origin)
    {
        origin = "";
        if (!TryParseHttps(url, out var uri) || !string.IsNullOrEmpty(uri.UserInfo))
            return false;

        // Prefix routes are tried first, and the first matching prefix settles the result.
        var href = uri.ToString();
        foreach (var route in GitHubMirrorRoutes.Default.Where(r => r.Via == GitHubVia.Prefix))
        {
            var prefix = NormalizePrefix(route.Prefix);
            // Once a prefix matches, a non-GitHub remainder returns false without falling through
            // to the kkgithub, jsDelivr or direct checks.
            if (prefix.Length > 0 && href.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                var candidate = href[prefix.Length..];
                if (candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                    IsGitHubOrigin(candidate))
                {
                    origin = candidate;
                    return true;
                }

                return false;
            }
        }

        // Rebuilds the github.com form by swapping the host and keeping path and query.
        if (uri.Host.Equals("kkgithub.com", StringComparison.OrdinalIgnoreCase))
        {
            origin = "https://github.com" + uri.PathAndQuery;
            return IsGitHubOrigin(origin);
        }

        if (TryFromJsDelivr(uri, out var fromJs))
        {
            origin = fromJs;
            return true;
        }

        // A bare GitHub origin unwraps to itself, which is how direct candidates survive the
        // filter in OrderForDownload.
        if (IsGitHubOrigin(href))
        {
            origin = href;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 下载候选顺序：先按 <paramref name="ranked"/> 的线路顺序生成地址，
    /// 再补上 <see cref="Expand"/> 中其余候选；只保留可识别的 GitHub 地址。
    /// </summary>
    public static IReadOnlyList<string> OrderForDownload(
        string? originUrl,
        IReadOnlyList<GitHubMirrorRoute> ranked)
    {
        var expanded = Expand(originUrl, includeJsDelivrForRaw: true);
        if (expanded.Count == 0)
            return Array.Empty<string>();

        var ordered = new List<string>();
        // The first occurrence wins, so a ranked route's candidate keeps its early slot when
        // Expand produces it again.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // 1) 按线路排名生成候选
        foreach (var route in ranked)
        {
            // Apply trims the origin itself, so passing the untrimmed originUrl here still matches
            // what Expand built.
            var candidate = Apply(originUrl, route);
            if (!string.IsNullOrWhiteSpace(candidate) && seen.Add(candidate))
                ordered.Add(candidate);
        }

        // 2) 补齐其余候选
        foreach (var u in expanded)
        {
            if (seen.Add(u))
                ordered.Add(u);
        }

        // Candidates that do not unwrap to a GitHub origin are dropped, including those from
        // caller routes with unusable prefixes.
        return ordered.Where(IsAllowedWrappedUrl).ToList();
    }

    private static string WrapPrefix(string originUrl, string? prefix)
    {
        prefix = NormalizePrefix(prefix);
        // A blank or non-https prefix yields null, which the callers' IsNullOrWhiteSpace checks
        // drop.
        if (prefix.Length == 0)
            return null!;
        return prefix + originUrl;
    }

    private static string ToKkGithub(string originUrl)
    {
        const string pref = "https://github.com/";
        if (!originUrl.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
            return null!;
        return "https://kkgithub.com/" + originUrl[pref.Length..];
    }

    private static bool TryToJsDelivr(string originUrl, out string jsdelivr)
    {
        jsdelivr = "";
        const string pref = "https://raw.githubusercontent.com/";
        if (!originUrl.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
            return false;

        // Splitting into at most three parts keeps ref and file path together: a raw path
        // o/r/main/f.txt gives o, r and main/f.txt, which become gh/o/r@main/f.txt on the CDN.
        var parts = originUrl[pref.Length..].Trim('/').Split('/', 3);
        if (parts.Length < 3)
            return false;

        jsdelivr = $"https://cdn.jsdelivr.net/gh/{parts[0]}/{parts[1]}@{parts[2]}";
        return true;
    }

    private static bool TryFromJsDelivr(Uri uri, out string origin)
    {
        origin = "";
        if (!uri.Host.Equals("cdn.jsdelivr.net", StringComparison.OrdinalIgnoreCase))
            return false;
        var path = uri.AbsolutePath.Trim('/');
        if (!path.StartsWith("gh/", StringComparison.OrdinalIgnoreCase))
            return false;
        // This reverses TryToJsDelivr. For gh/o/r@main/f.txt, the text before the first @ (o/r) is
        // the repo, and the text after it (main/f.txt) is the ref plus path. A missing @ or one at
        // index 0 is rejected.
        var gh = path[3..];
        var at = gh.IndexOf('@');
        if (at <= 0)
            return false;
        var repo = gh[..at];
        var sha = gh[(at + 1)..];
        origin = $"https://raw.githubusercontent.com/{repo}/{sha}";
        return IsGitHubOrigin(origin);
    }

    private static string NormalizePrefix(string? prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
            return "";
        prefix = prefix.Trim();
        if (!prefix.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "";
        // The trailing slash makes prefix plus origin form a proper path and keeps the StartsWith
        // match in TryUnwrap consistent with WrapPrefix.
        return prefix.EndsWith('/') ? prefix : prefix + '/';
    }

    private static bool TryParseHttps(string? url, out Uri uri)
    {
        // Only absolute URLs whose scheme is exactly https pass; relative or other-scheme input
        // returns false with a null uri.
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) ||
            u.Scheme != Uri.UriSchemeHttps)
        {
            uri = null!;
            return false;
        }

        uri = u;
        return true;
    }
}
