using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SslVpnClient.Services;

/// <summary>
/// Logs the account out of the portal.
///
/// The concurrent-login limit is enforced when a new web session is created, so an extra
/// client is turned away with "当前登录设备数 1 超出该账号支持的最大数量 1". Anything that
/// makes a new session is the trigger: e.g. opening the portal "buy" page learns the product
/// through a session. Logging out here removes the session that is already in the way.
///
/// This needs the account username/password, not the credential that the VPN tunnel uses.
/// The password is never written to disk and is sent only to the portal's own domain.
/// </summary>
public sealed class PortalWebSessionService
{
    private readonly ILogger<PortalWebSessionService> _logger;

    public PortalWebSessionService(ILogger<PortalWebSessionService> logger)
    {
        _logger = logger;
    }

    public async Task LogoffOtherClientsAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException(AppLocalization.Current.T("PortalLogoffNeedLogin"));

        // Each call gets a fresh cookie jar, so no session from an earlier call is reused. Cookies
        // do carry over between the two attempts.
        var cookies = new CookieContainer();
        // Automatic redirects are off because ExchangeAsync follows each hop itself.
        using var handler = new HttpClientHandler
        {
            CookieContainer = cookies,
            UseCookies = true,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All
        };
        // The request paths below start with "/", so they resolve from the host root, and any path
        // in PortalBaseUrl is not kept.
        var baseUrl = ApiConfig.PortalBaseUrl.TrimEnd('/') + "/";
        using var client = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(20)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        client.DefaultRequestHeaders.Accept.ParseAdd("text/html,application/xhtml+xml;q=0.9,*/*;q=0.8");

        // A stale CSRF token is the usual reason a first POST fails, so retry once after a
        // fresh GET before giving up.
        string lastFailure = AppLocalization.Current.T("PortalLogoffNeedPortal");
        // At most two login attempts. After the second failure, the message from the last attempt
        // is thrown.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Fetch the login page first: the portal keeps tokenData in the session and
            // _csrf-max as a cookie, and the POST is rejected without both.
            var page = await ExchangeAsync(client, HttpMethod.Get, "/site/login", null, cancellationToken)
                .ConfigureAwait(false);
            var csrf = ExtractCsrf(page.Body);

            var fields = new Dictionary<string, string>
            {
                ["r"] = "/site/login",
                ["username"] = username,
                ["password"] = password
            };
            // If no token is found, the POST is still sent without it.
            if (!string.IsNullOrWhiteSpace(csrf))
                fields["_csrf-max"] = csrf!;

            using var content = new FormUrlEncodedContent(fields);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
            var post = await ExchangeAsync(client, HttpMethod.Post, "/site/login", content, cancellationToken)
                .ConfigureAwait(false);

            // A body mentioning the password label, or a final URL containing "login", counts as a
            // credential failure. Any other outcome reports the status code.
            if (!LooksLoggedIn(post))
            {
                // 200 on the login form resubmitted by index.html is the normal wrong-password path.
                lastFailure = post.Body.Contains("密码", StringComparison.OrdinalIgnoreCase)
                              || post.Url.Contains("login", StringComparison.OrdinalIgnoreCase)
                    ? AppLocalization.Current.T("PortalLogoffLoginFailed")
                    : AppLocalization.Current.Format("PortalLogoffHttp", post.StatusCode);
                continue;
            }

            // With the session established, logoff kills every session of the account,
            // which is exactly the point: the blocked device has no way to sign out
            // of its own.
            await ExchangeAsync(client, HttpMethod.Get, "/user/logoff", null, cancellationToken)
                .ConfigureAwait(false);
            // The logoff response is not inspected. Returning here only means the request
            // completed without throwing.
            _logger.LogInformation("已请求门户 /user/logoff 下线其他客户端");
            return;
        }

        throw new InvalidOperationException(lastFailure);
    }

    /// <summary>Issues a request and follows redirects by hand so the cookie jar always sees each hop.</summary>
    private static async Task<SiteResponse> ExchangeAsync(
        HttpClient client,
        HttpMethod method,
        string path,
        HttpContent? body,
        CancellationToken cancellationToken)
    {
        var currentMethod = method;
        var currentUrl = path;
        var currentBody = body;

        try
        {
            // Up to 8 requests per exchange, the first plus 7 redirects. One more redirect throws.
            for (var hop = 0; hop < 8; hop++)
            {
                using var request = new HttpRequestMessage(currentMethod, currentUrl);
                if (currentBody != null)
                {
                    // The body goes only on the first hop. Clearing it keeps it off the redirected
                    // GETs.
                    request.Content = currentBody;
                    currentBody = null;
                }

                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
                    .ConfigureAwait(false);

                var status = (int)response.StatusCode;
                if (status is >= 301 and <= 308 && response.Headers.Location != null)
                {
                    // A relative Location is kept as written and resolved against BaseAddress by
                    // HttpClient.
                    currentUrl = response.Headers.Location.IsAbsoluteUri
                        ? response.Headers.Location.ToString()
                        : response.Headers.Location.OriginalString;
                    // Every redirect is followed with a GET.
                    currentMethod = HttpMethod.Get;
                    continue;
                }

                var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // The final URL is what LooksLoggedIn inspects, so it must reflect the last hop.
                var finalUrl = response.RequestMessage?.RequestUri?.ToString() ?? currentUrl;
                return new SiteResponse(status, finalUrl, text);
            }
        }
        finally
        {
            currentBody?.Dispose();
        }

        throw new InvalidOperationException("门户重定向过多");
    }

    /// <summary>The login form is re-displayed as index.html when the credentials are wrong.</summary>
    private static bool LooksLoggedIn(SiteResponse response)
    {
        // The order of checks matters. A /user URL without "login" wins, then a logoff link in the
        // body. A re-shown form with both fields means failure. Otherwise any URL without "login"
        // counts as logged in.
        var url = response.Url.ToLowerInvariant();
        if (url.Contains("/user") && !url.Contains("login", StringComparison.Ordinal))
            return true;
        var body = response.Body;
        if (body.Contains("/user/logoff", StringComparison.OrdinalIgnoreCase))
            return true;
        if (body.Contains("name=\"password\"", StringComparison.OrdinalIgnoreCase)
            && body.Contains("name=\"username\"", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !url.Contains("login", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the attribute in either order. The value lands in group 1 when name comes first, and
    /// in group 2 otherwise.
    /// </summary>
    private static readonly Regex CsrfRegex = new(
        "name=[\"']_csrf-max[\"'][^>]*value=[\"']([^\"']+)[\"']|value=[\"']([^\"']+)[\"'][^>]*name=[\"']_csrf-max[\"']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static string? ExtractCsrf(string html)
    {
        var m = CsrfRegex.Match(html);
        if (!m.Success)
            return null;
        // Attribute values can carry HTML entities, so they are decoded before the token is sent
        // back.
        var value = WebUtility.HtmlDecode(m.Groups[1].Success && m.Groups[1].Length > 0 ? m.Groups[1].Value : m.Groups[2].Value)?.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private sealed record SiteResponse(int StatusCode, string Url, string Body);
}
