/*
 * Wraps the portal's account API. Every public call builds a dictionary of form fields and posts
 * it through SendAsync, which turns HTTP status, timeout and JSON-shape failures into
 * PortalApiException and returns a detached copy of the reply's root object. Callers then test the
 * reply's code, with EnsureOk or with the login's own result, and read its data inside Guard. A
 * missing or mistyped property therefore also surfaces as PortalApiException. Credentials go with
 * each request that needs them, and no session is kept.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using SslVpnClient.Models;

namespace SslVpnClient.Services;

/// <summary>An error the portal reported, or a failure of a portal call, with a text for the user.</summary>
public sealed class PortalApiException : Exception
{
    public PortalApiException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

public sealed record PortalLoginResult(bool Success, string Error, PortalUserInfo? User);

public sealed record PortalOrder(string OrderNo, string PayUrl);

/// <summary>
/// The portal's JSON API: form-encoded POSTs answered by {"code":0,"msg":"","data":…}; a
/// non-zero code carries the portal's message.
/// </summary>
public sealed class PortalAccountService
{
    private readonly HttpClient _http;

    public PortalAccountService(HttpClient http)
    {
        _http = http;
        // The 20-second timeout covers every call made through this client. HttpClient accepts
        // this setting only before its first request, so the injected client must not have sent
        // one yet.
        _http.Timeout = TimeSpan.FromSeconds(20);
        // A user agent that the caller already set is kept; AppInfo.UserAgent is added only when
        // none is present.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
    }

    private static AppLocalization L => AppLocalization.Current;

    /// <summary>Checks the account; a refused login is a result, a network failure throws.</summary>
    public async Task<PortalLoginResult> ValidateCredentialsForLoginAsync(
        string username, string password, CancellationToken cancellationToken = default)
    {
        JsonElement reply;
        try
        {
            // Only the login wraps HttpRequestException. The other public methods let it reach the
            // caller, and LoadAccountAsync catches it separately.
            reply = await SendAsync("/api/login", Fields(username, password), cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new PortalApiException(L.T("PortalUnreachable"), e);
        }

        // When the code is 0 but data is absent, Data returns a default element, and ParseUser's
        // first read turns that into PortalBadJson through Guard.
        return Code(reply) == 0
            ? new PortalLoginResult(true, string.Empty, ParseUser(Data(reply)))
            : new PortalLoginResult(false, Message(reply, "WrongPassword"), null);
    }

    public async Task SendEmailCodeAsync(string email, CancellationToken cancellationToken = default)
    {
        var reply = await SendAsync("/api/email-code", new() { ["email"] = email.Trim() }, cancellationToken)
            .ConfigureAwait(false);
        EnsureOk(reply, "SendCodeFailed");
    }

    public async Task RegisterAsync(
        string username, string password, string passwordConfirm, string email, string code, string invite,
        CancellationToken cancellationToken = default)
    {
        // The username and email are trimmed, but the password, its confirmation, the code and the
        // invite are sent exactly as typed.
        var fields = Fields(username.Trim(), password);
        fields["password_confirm"] = passwordConfirm;
        fields["email"] = email.Trim();
        fields["code"] = code;
        fields["invite"] = invite;
        var reply = await SendAsync("/api/register", fields, cancellationToken).ConfigureAwait(false);
        EnsureOk(reply, "RegisterFailedFallback");
    }

    public async Task<PortalUserInfo> GetUserInfoAsync(
        string username, string password, CancellationToken cancellationToken = default)
    {
        var reply = await SendAsync("/api/user", Fields(username, password), cancellationToken).ConfigureAwait(false);
        EnsureOk(reply, "GetAccountFailed");
        return ParseUser(Data(reply));
    }

    public async Task<IReadOnlyList<PortalProduct>> GetProductsAsync(CancellationToken cancellationToken = default)
    {
        // The product list needs no credentials, yet it is still a POST with an empty form.
        var reply = await SendAsync("/api/products", new(), cancellationToken).ConfigureAwait(false);
        EnsureOk(reply, "GetProductsFailed");
        // ToList runs inside Guard, so failures of the lazy projection are caught there. A data
        // value that is not an array, or a product without id, name or either price, turns the
        // whole call into PortalBadJson.
        return Guard(() => Data(reply).EnumerateArray().Select(p => new PortalProduct
        {
            Id = p.GetProperty("id").GetInt32(),
            Name = p.GetProperty("name").GetString() ?? string.Empty,
            AlipayPrice = p.GetProperty("alipay_price").GetDecimal(),
            PaypalPrice = p.GetProperty("paypal_price").GetDecimal(),
        }).ToList());
    }

    public async Task<PortalOrder> CreateOrderAsync(
        string username, string password, int productId, int month, PortalPayType payType,
        CancellationToken cancellationToken = default)
    {
        var fields = Fields(username, password);
        // Invariant formatting keeps the numbers as plain digits whatever the user's locale is.
        fields["product_id"] = productId.ToString(CultureInfo.InvariantCulture);
        fields["month"] = month.ToString(CultureInfo.InvariantCulture);
        // The pay type is sent as its enum's integer value.
        fields["pay_type"] = ((int)payType).ToString(CultureInfo.InvariantCulture);
        var reply = await SendAsync("/api/order/create", fields, cancellationToken).ConfigureAwait(false);
        EnsureOk(reply, "CreateOrderFailed");
        var data = Data(reply);
        // order_no is required. A missing pay_url becomes an empty string, which PayAsync reports
        // as OrderNoPayUrl.
        return Guard(() => new PortalOrder(
            data.GetProperty("order_no").GetString() ?? string.Empty,
            data.TryGetProperty("pay_url", out var url) ? url.GetString() ?? string.Empty : string.Empty));
    }

    public async Task<bool> QueryOrderPaidAsync(
        string username, string password, string orderNo, CancellationToken cancellationToken = default)
    {
        var fields = Fields(username, password);
        fields["order_no"] = orderNo;
        var reply = await SendAsync("/api/order/query", fields, cancellationToken).ConfigureAwait(false);
        EnsureOk(reply, "AccountLookupFailed");
        // paid must be a JSON boolean; a string or number in its place is reported as
        // PortalBadJson.
        return Guard(() => Data(reply).GetProperty("paid").GetBoolean());
    }

    private static Dictionary<string, string> Fields(string username, string password) =>
        new() { ["username"] = username, ["password"] = password };

    private async Task<JsonElement> SendAsync(
        string path, Dictionary<string, string> fields, CancellationToken cancellationToken)
    {
        // Trimming the slash avoids a double slash, since every path given here starts with "/".
        var url = ApiConfig.PortalBaseUrl.TrimEnd('/') + path;
        string body;
        try
        {
            using var content = new FormUrlEncodedContent(fields);
            using var response = await _http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            // A non-success status stops the call before the body is read, and the message carries
            // the numeric status.
            if (!response.IsSuccessStatusCode)
                throw new PortalApiException(L.Format("PortalHttp", (int)response.StatusCode));
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new PortalApiException(L.T("AccountLookupTimeout"), e);
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            // A valid reply is a JSON object with a code property; data and msg are optional.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("code", out _))
                throw new PortalApiException(L.T("PortalBadJson"));
            // The document is disposed when this block exits, so the returned element must be a
            // clone that outlives it.
            return doc.RootElement.Clone();
        }
        catch (JsonException e)
        {
            throw new PortalApiException(L.T("PortalBadJson"), e);
        }
    }

    /// <summary>
    /// A code that is not a number, or does not fit Int32, makes GetInt32 throw, and Guard reports
    /// that as PortalBadJson.
    /// </summary>
    private static int Code(JsonElement reply) => Guard(() => reply.GetProperty("code").GetInt32());

    /// <summary>
    /// A reply without data yields a default element, and any read from it throws
    /// InvalidOperationException, which Guard converts.
    /// </summary>
    private static JsonElement Data(JsonElement reply) =>
        reply.TryGetProperty("data", out var data) ? data : default;

    /// <summary>The portal's message in the current language, or the fallback text given the reply's code.</summary>
    private static string Message(JsonElement reply, string fallbackKey) =>
        reply.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String && msg.GetString() is { Length: > 0 } text
            ? L.RemapText(text)
            : L.Format(fallbackKey, Code(reply));

    /// <summary>
    /// Only code 0 passes. Any other code throws with the portal's msg, or with the fallback text
    /// formatted with the code.
    /// </summary>
    private static void EnsureOk(JsonElement reply, string fallbackKey)
    {
        if (Code(reply) != 0)
            throw new PortalApiException(Message(reply, fallbackKey));
    }

    /// <summary>
    /// id, username and vip_type are required. email and end_time may be absent, and an absent or
    /// empty end_time leaves EndTime null. A date that fails the invariant parse raises
    /// FormatException, which becomes PortalBadJson.
    /// </summary>
    private static PortalUserInfo ParseUser(JsonElement user) => Guard(() => new PortalUserInfo
    {
        Id = user.GetProperty("id").GetInt32(),
        Username = user.GetProperty("username").GetString() ?? string.Empty,
        Email = user.TryGetProperty("email", out var email) ? email.GetString() ?? string.Empty : string.Empty,
        VipType = user.GetProperty("vip_type").GetInt32(),
        EndTime = user.TryGetProperty("end_time", out var end) && end.GetString() is { Length: > 0 } text
            ? DateTime.Parse(text, CultureInfo.InvariantCulture)
            : null,
    });

    /// <summary>Turns a reply of the wrong shape into PortalBadJson.</summary>
    private static T Guard<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or FormatException)
        {
            throw new PortalApiException(L.T("PortalBadJson"), e);
        }
    }
}
