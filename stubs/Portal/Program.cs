// Stand-in for the service's web portal (not the real portal): the JSON API the client calls,
// the web login used to force other clients off, the gateway's password check and profile.xml.
// Data lives in the folder given on the command line; billing answers unpaid unless a test marks
// an order paid through POST /test/order/paid. With a second, HTTPS url it also stands in for
// GitHub's release feed (not GitHub): the release folders under releases/ in the data folder,
// served with the certificate github-cert.pem / github-key.pem found there.
// Usage: dotnet run --project stubs/Portal -- <data dir> <url> [occtl socket] [https url]
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

// Serves all routes from one Kestrel app, and every route reads and writes through one Store whose
// lock guards the users, orders, sessions and mailbox. The GitHub release list gives only tag_name
// and draft for each folder, unlike GitHub's API, which also returns each release's assets and
// more fields and pages its results.
var dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : "portal-data");
var url = args.Length > 1 ? args[1] : "http://127.0.0.1:8080";
var occtlSocket = args.Length > 2 && args[2].Length > 0 ? args[2] : null;
var releasesUrl = args.Length > 3 ? args[3] : null;
var releases = Path.Combine(dataDir, "releases");
Directory.CreateDirectory(dataDir);

var store = new Store(dataDir);
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate =
    X509Certificate2.CreateFromPemFile(Path.Combine(dataDir, "github-cert.pem"), Path.Combine(dataDir, "github-key.pem"))));
var app = builder.Build();

object Ok(object? data = null) => new { code = 0, msg = "", data };
object Fail(string msg) => new { code = 1, msg, data = (object?)null };
static async Task<IFormCollection> Form(HttpRequest r) => r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
object UserJson(User u) => new { id = u.Id, username = u.Username, email = u.Email, vip_type = u.VipType, end_time = u.EndTime?.ToString("yyyy-MM-dd HH:mm:ss") };

app.MapPost("/api/login", async (HttpRequest r) =>
{
    var f = await Form(r);
    var u = store.Check(f["username"], f["password"]);
    return u == null ? Fail("账号或密码不正确") : Ok(UserJson(u));
});

app.MapPost("/api/user", async (HttpRequest r) =>
{
    var f = await Form(r);
    var u = store.Check(f["username"], f["password"]);
    return u == null ? Fail("账号或密码不正确") : Ok(UserJson(u));
});

app.MapPost("/api/email-code", async (HttpRequest r) =>
{
    var email = (await Form(r))["email"].ToString().Trim();
    if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[a-z]{2,}$", RegexOptions.IgnoreCase))
        return Fail("邮箱格式不正确");
    store.SendCode(email);
    return Ok();
});

app.MapPost("/api/register", async (HttpRequest r) =>
{
    var f = await Form(r);
    string user = f["username"].ToString().Trim(), pw = f["password"].ToString(), email = f["email"].ToString().Trim();
    if (!Regex.IsMatch(user, "^[a-zA-Z0-9]{6,15}$") || !Regex.IsMatch(pw, "^[a-zA-Z0-9]{6,15}$"))
        return Fail("账号或密码格式不正确");
    if (pw != f["password_confirm"])
        return Fail("两次密码不一致");
    if (!store.CodeMatches(email, f["code"]))
        return Fail("邮箱验证码错误");
    return store.Register(user, pw, email) ? Ok() : Fail("账号已存在");
});

app.MapMethods("/api/products", ["GET", "POST"], () => Ok(Store.Products.Select(p =>
    new { id = p.Id, name = p.Name, alipay_price = p.Alipay, paypal_price = p.Paypal })));

app.MapPost("/api/order/create", async (HttpRequest r) =>
{
    var f = await Form(r);
    var u = store.Check(f["username"], f["password"]);
    if (u == null)
        return Fail("账号或密码不正确");
    if (!int.TryParse(f["product_id"], out var pid) || Store.Products.All(p => p.Id != pid))
        return Fail("商品不存在");
    var month = int.TryParse(f["month"], out var m) ? Math.Max(1, m) : 1;
    var order = store.CreateOrder(u.Username, pid, month, f["pay_type"].ToString());
    return Ok(new { order_no = order.OrderNo, pay_url = $"{url}/pay?order_no={order.OrderNo}" });
});

app.MapPost("/api/order/query", async (HttpRequest r) =>
{
    var f = await Form(r);
    var u = store.Check(f["username"], f["password"]);
    var order = u == null ? null : store.FindOrder(f["order_no"], u.Username);
    return order == null ? Fail("订单不存在") : Ok(new { paid = order.Paid });
});

// The payment page pay_url points at: the order and whether it is paid.
app.MapGet("/pay", (string? order_no) => store.FindOrder(order_no, null) is { } order
    ? Results.Content($"<html><body><p>订单号 {WebUtility.HtmlEncode(order.OrderNo)}</p><p>{(order.Paid ? "已支付" : "待支付")}</p></body></html>", "text/html")
    : Results.NotFound());

app.MapPost("/test/order/paid", async (HttpRequest r) =>
    store.MarkPaid((await Form(r))["order_no"]) ? Results.Ok(Ok()) : Results.NotFound());

app.MapGet("/test/mail", (string to) => Results.Text(store.LastMail(to) ?? "", "text/plain"));

app.MapGet("/profile.xml", () => Results.File(Path.Combine(dataDir, "profile.xml"), "application/xml"));

// Web login (cookie session, CSRF token) and logoff.
string LoginPage(string csrf, string? error) =>
    $"<html><body><form method=\"post\" action=\"/site/login\">{(error == null ? "" : $"<p>{error}</p>")}" +
    $"<input type=\"hidden\" name=\"_csrf-max\" value=\"{csrf}\"><label>账号</label><input name=\"username\">" +
    "<label>密码</label><input type=\"password\" name=\"password\"><button>登录</button></form></body></html>";

Session WebSession(HttpContext c)
{
    var s = store.Session(c.Request.Cookies["PHPSESSID"]);
    c.Response.Cookies.Append("PHPSESSID", s.Id);
    return s;
}

app.MapGet("/site/login", (HttpContext c) => Results.Content(LoginPage(WebSession(c).Csrf, null), "text/html"));

app.MapPost("/site/login", async (HttpContext c) =>
{
    var s = WebSession(c);
    var f = await Form(c.Request);
    var u = f["_csrf-max"] == s.Csrf ? store.Check(f["username"], f["password"]) : null;
    if (u == null)
        return Results.Content(LoginPage(s.Csrf, "账号或密码不正确"), "text/html");
    s.User = u.Username;
    return Results.Redirect("/user/index");
});

app.MapGet("/user/index", (HttpContext c) => WebSession(c).User is { } user
    ? Results.Content($"<html><body>{WebUtility.HtmlEncode(user)} <a href=\"/user/logoff\">退出</a></body></html>", "text/html")
    : Results.Redirect("/site/login"));

app.MapGet("/user/logoff", (HttpContext c) =>
{
    if (WebSession(c).User is { } user)
    {
        store.EndSessions(user);
        if (occtlSocket != null)
            Occtl("disconnect", "user", user);
    }

    return Results.Redirect("/site/login");
});

// The gateway's PAM check: right password, unexpired term, not already online.
app.MapPost("/gateway/auth", async (HttpRequest r) =>
{
    var f = await Form(r);
    var u = store.Check(f["username"], f["password"]);
    if (u == null || u.EndTime == null || u.EndTime <= DateTime.Now)
        return Results.StatusCode(403);
    if (occtlSocket != null && OnlineUsers().Contains(u.Username))
        return Results.StatusCode(409);
    return Results.Ok();
});

HashSet<string> OnlineUsers()
{
    using var doc = JsonDocument.Parse(Occtl("-j", "show", "users") is { Length: > 0 } json ? json : "[]");
    return doc.RootElement.EnumerateArray()
        .Where(e => e.TryGetProperty("State", out var st) && st.GetString() != "pre-auth")
        .Select(e => e.GetProperty("Username").GetString() ?? "").ToHashSet();
}

string Occtl(params string[] words)
{
    var psi = new ProcessStartInfo("occtl") { RedirectStandardOutput = true, UseShellExecute = false };
    psi.ArgumentList.Add("-s");
    psi.ArgumentList.Add(occtlSocket!);
    foreach (var w in words)
        psi.ArgumentList.Add(w);
    using var p = Process.Start(psi)!;
    var output = p.StandardOutput.ReadToEnd();
    p.WaitForExit();
    return output;
}

// GitHub's release feed: one release per folder of releases/, its files as the release's assets.
app.MapGet("/repos/CYVIVEL/clients/releases", () => Results.Json(
    (Directory.Exists(releases) ? Directory.GetDirectories(releases) : [])
    .Select(d => new { tag_name = Path.GetFileName(d), draft = false })));

// Each file is sent here directly with status 200, whereas GitHub's release download links answer
// with a redirect to its storage host. The tag and the file name are each cut to their last path
// segment, so no request can reach outside releases/.
app.MapGet("/CYVIVEL/clients/releases/download/{tag}/{file}", (string tag, string file) =>
    Path.Combine(releases, Path.GetFileName(tag), Path.GetFileName(file)) is var path && File.Exists(path)
        ? Results.File(path, "application/octet-stream")
        : Results.NotFound());

app.Urls.Add(url);
if (releasesUrl != null)
    app.Urls.Add(releasesUrl);
app.Run();

sealed class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Email { get; set; } = "";
    public int VipType { get; set; }
    public DateTime? EndTime { get; set; }
}

sealed class Order
{
    public string OrderNo { get; set; } = "";
    public string Username { get; set; } = "";
    public int ProductId { get; set; }
    public int Month { get; set; }
    public string PayType { get; set; } = "";
    public bool Paid { get; set; }
}

sealed class Session
{
    public string Id { get; init; } = "";
    public string Csrf { get; init; } = "";
    public string? User { get; set; }
}

/// <summary>A plan; Months is its length (0: as many months as the order asks, Pro).</summary>
sealed record Product(int Id, string Name, decimal Alipay, decimal Paypal, int Months);

sealed class Store(string dir)
{
    public static readonly Product[] Products =
    [
        new(1, "个人版 10M", 15, 2.5m, 1), new(3, "个人版 季度", 40, 6.5m, 3), new(4, "个人版 半年", 75, 12, 6),
        new(5, "个人版 年度", 140, 22, 12), new(10, "个人版 两年", 260, 40, 24), new(6, "4K 20M", 30, 5, 1),
        new(7, "4K 季度", 85, 13, 3), new(8, "4K 半年", 160, 25, 6), new(9, "4K 年度", 300, 46, 12), new(2, "Pro 专业版", 60, 9.5m, 0),
    ];

    private readonly object _gate = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly List<User> _users = Load<User>(Path.Combine(dir, "users.json"));
    private readonly List<Order> _orders = Load<Order>(Path.Combine(dir, "orders.json"));
    private string MailPath => Path.Combine(dir, "mailbox.txt");

    private static List<T> Load<T>(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? [] : [];

    private void Save()
    {
        File.WriteAllText(Path.Combine(dir, "users.json"), JsonSerializer.Serialize(_users));
        File.WriteAllText(Path.Combine(dir, "orders.json"), JsonSerializer.Serialize(_orders));
    }

    public User? Check(string? username, string? password)
    {
        lock (_gate)
            return _users.FirstOrDefault(u => u.Username == username?.Trim() && u.Password == password);
    }

    public void SendCode(string email)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate)
            File.AppendAllText(MailPath, $"{email.ToLowerInvariant()}\t{code}\n");
    }

    public string? LastMail(string to)
    {
        lock (_gate)
        {
            if (!File.Exists(MailPath))
                return null;
            var line = File.ReadAllLines(MailPath).LastOrDefault(l => l.StartsWith(to.Trim().ToLowerInvariant() + "\t"));
            return line == null ? null : $"Your verification code is {line.Split('\t')[1]}";
        }
    }

    public bool CodeMatches(string email, string? code) =>
        code is { Length: 6 } && LastMail(email) is { } mail && mail.EndsWith(code);

    public bool Register(string username, string password, string email)
    {
        lock (_gate)
        {
            if (_users.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
                return false;
            _users.Add(new User { Id = _users.Count + 1, Username = username, Password = password, Email = email });
            Save();
            return true;
        }
    }

    public Order CreateOrder(string username, int productId, int month, string payType)
    {
        lock (_gate)
        {
            var order = new Order
            {
                OrderNo = DateTime.Now.ToString("yyyyMMddHHmmss") + RandomNumberGenerator.GetInt32(1000, 9999),
                Username = username, ProductId = productId, Month = month, PayType = payType,
            };
            _orders.Add(order);
            Save();
            return order;
        }
    }

    public Order? FindOrder(string? orderNo, string? username)
    {
        lock (_gate)
            return _orders.FirstOrDefault(o => o.OrderNo == orderNo && (username == null || o.Username == username));
    }

    /// <summary>
    /// Payment: the account joins the family it bought, as the client reads vip codes (personal 1,
    /// 4K the product's id, Pro 11), and its term grows by the plan's length (Pro: the months chosen).
    /// </summary>
    public bool MarkPaid(string? orderNo)
    {
        lock (_gate)
        {
            var order = FindOrder(orderNo, null);
            var user = order == null ? null : _users.FirstOrDefault(u => u.Username == order.Username);
            if (order == null || user == null)
                return false;
            if (!order.Paid)
            {
                order.Paid = true;
                var product = Products.First(p => p.Id == order.ProductId);
                var from = user.EndTime is { } end && end > DateTime.Now ? end : DateTime.Now;
                user.EndTime = from.AddMonths(product.Months > 0 ? product.Months : order.Month);
                user.VipType = product.Id switch { 2 => 11, >= 6 and <= 9 => product.Id, _ => 1 };
                Save();
            }

            return true;
        }
    }

    public Session Session(string? id)
    {
        lock (_gate)
        {
            if (id != null && _sessions.TryGetValue(id, out var s))
                return s;
            s = new Session { Id = Guid.NewGuid().ToString("N"), Csrf = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
            _sessions[s.Id] = s;
            return s;
        }
    }

    public void EndSessions(string username)
    {
        lock (_gate)
            foreach (var s in _sessions.Values.Where(s => s.User == username))
                s.User = null;
    }
}
