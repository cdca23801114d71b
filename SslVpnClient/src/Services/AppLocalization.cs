/*
 * Translates UI text between simplified Chinese and English using a single static table that maps
 * each key to a (Zh, En) pair. T, the indexer, Format and the many bound properties all read the
 * shared _language field when they are called, so whichever language is current decides the
 * result. Apply is the only way to change that field. It also sets the UI culture and
 * GatewayNode.PreferEnglish, then raises change events so bindings and windows re-read their text.
 * RemapText takes messages built elsewhere in either language and rewrites them into the current
 * one. It tries exact entries first, then placeholder templates, then a known prefix, then known
 * suffixes.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using SslVpnClient.Models;

namespace SslVpnClient.Services;

/// <summary>应用界面语言：默认简体中文，可切换 English（en-US）。</summary>
public sealed class AppLocalization : INotifyPropertyChanged
{
    /// <summary>
    /// Shared instance that bindings and callers can reach. No constructor is declared, so the
    /// implicit public one still allows other instances, and each of those keeps its own language.
    /// </summary>
    public static AppLocalization Current { get; } = new();

    /// <summary>
    /// Starts as Chinese. After Apply it only ever holds "zh-CN" or "en-US", because Apply
    /// normalizes any input to one of those two before storing it.
    /// </summary>
    private string _language = "zh-CN";

    /// <summary>
    /// Raised only by Apply, and only when the language actually changes: once with an empty name
    /// and once with "Item".
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>触发后，窗口需要重建界面以刷新文案。</summary>
    public event Action? LanguageChanged;

    /// <summary>
    /// Only the prefix is checked, so "en-US" counts as English and any other stored value counts
    /// as Chinese.
    /// </summary>
    public bool IsEnglish => _language.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    public bool IsChinese => !IsEnglish;

    /// <summary>
    /// Normalized code as stored by Apply, either "zh-CN" or "en-US".
    /// </summary>
    public string Language => _language;

    /// <summary>
    /// Lets XAML-style bindings such as Loc[Key] reach keys that have no dedicated property, for
    /// example "Confirm" or "TrayQuit".
    /// </summary>
    public string this[string key] => T(key);

    /// <summary>
    /// Looks up the key with the table's ordinal, case-sensitive comparer and picks the half of the
    /// pair that matches the current language.
    /// </summary>
    public string T(string key)
    {
        // For example, T("Ok") returns "确定" while Chinese is active and "OK" after Apply("en").
        if (Table.TryGetValue(key, out var pair))
            return IsEnglish ? pair.En : pair.Zh;
        // An unknown key comes back as itself, so T("Missing") returns "Missing" instead of
        // throwing, and a missing entry shows up visibly in the UI.
        return key;
    }

    /// <summary>
    /// Uses the invariant culture, so numbers are not formatted by the UI culture that Apply sets.
    /// For example, Format("LoadedNodes", 12) in English yields "Loaded 12 nodes". string.Format
    /// throws if the template has a placeholder index beyond the supplied args. An unknown key is
    /// used as the format string itself.
    /// </summary>
    public string Format(string key, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, T(key), args);

    /// <summary>把其它層返回的提示映射成當前語言。</summary>
    public string RemapText(string? raw)
    {
        // Null becomes an empty string. An empty or whitespace-only string is returned exactly as
        // given, untrimmed. This also ends the recursion below when a prefix or suffix leaves
        // nothing behind.
        if (string.IsNullOrWhiteSpace(raw))
            return raw ?? string.Empty;
        // Trimming means surrounding whitespace never blocks a match. The returned text is the
        // trimmed form even when nothing is translated.
        var text = raw.Trim();

        // First pass is an exact match against both languages, so a Chinese message is returned in
        // English while English is active, and the reverse. When several keys share the same text,
        // the first one the enumeration yields decides the result, even if their other-language
        // texts differ. For example, "返回登录" appears under both "Logout" and "BackToLogin".
        foreach (var (key, pair) in Table)
        {
            if (pair.Zh == text || pair.En == text)
                return T(key);
        }

        // Second pass tries only entries with "{0}" in either language, longest first. A longer
        // template is therefore tried before a shorter one that might also match. Because matching
        // is anchored at both ends, "已加载 5 个节点" matches "LoadedNodes" but not the longer
        // "LoadedNodesEntering".
        foreach (var (key, pair) in Table.Where(kv =>
                     kv.Value.Zh.Contains("{0}", StringComparison.Ordinal)
                     || kv.Value.En.Contains("{0}", StringComparison.Ordinal))
                     .OrderByDescending(kv => Math.Max(kv.Value.Zh.Length, kv.Value.En.Length)))
        {
            // Tries the Chinese template, then the English one. The captured pieces are strings,
            // so Format inserts them verbatim: "已加载 5 个节点" becomes "Loaded 5 nodes" in English,
            // with the "5" copied as text.
            if (TryExtractFormatArgs(pair.Zh, text, out var args) || TryExtractFormatArgs(pair.En, text, out args))
                return Format(key, args);
        }

        // Third pass handles text that starts with the sign-in failure prefix. The prefix is
        // replaced with the current-language one, and the rest is translated recursively. The
        // recursion always ends, because the prefix is non-empty and so each call gets a shorter
        // string.
        foreach (var key in new[] { "LoginFailedPrefix" })
        {
            // A key missing from the table is skipped rather than treated as an error.
            if (!Table.TryGetValue(key, out var fp))
                continue;
            // Trace: "登录失败：账号或密码不正确" misses the exact pass. It also misses the template pass,
            // because "LoginFailedColon" uses an ASCII colon and a space. Here the remainder
            // "账号或密码不正确" maps to "WrongPassword", giving "Sign-in failed: Incorrect username or
            // password" in English.
            if (text.StartsWith(fp.Zh, StringComparison.Ordinal))
                return T(key) + RemapText(text[fp.Zh.Length..]);
            if (text.StartsWith(fp.En, StringComparison.Ordinal))
                return T(key) + RemapText(text[fp.En.Length..]);
        }

        // Fourth pass strips known trailing hints in this fixed order, translates the front part
        // recursively, and appends the hint in the current language. Each suffix is non-empty, so
        // the recursion always shortens the text.
        foreach (var key in new[] { "CheckAddressRetry", "LoadNodesFailedRetry", "NoCycleSuffix" })
        {
            if (!Table.TryGetValue(key, out var suf))
                continue;
            // Trace: "获取节点失败 可点击「刷新」重试" ends with the "LoadNodesFailedRetry" text, including its
            // leading space. The front "获取节点失败" maps to "LoadNodesFailed", so the English result
            // is "Could not load nodes Tap Refresh to try again.".
            if (text.EndsWith(suf.Zh, StringComparison.Ordinal))
                return RemapText(text[..^suf.Zh.Length]) + T(key);
            if (text.EndsWith(suf.En, StringComparison.Ordinal))
                return RemapText(text[..^suf.En.Length]) + T(key);
        }

        // Nothing matched, so the trimmed text is returned in whatever language it arrived in.
        return text;
    }

    /// <summary>
    /// Turns a table template into an anchored regex and returns the text that fills each
    /// placeholder. It returns false when the template has no "{0}" or the text does not fit the
    /// template.
    /// </summary>
    private static bool TryExtractFormatArgs(string template, string text, out object[] args)
    {
        // Gives the out parameter a value on every early-return path.
        args = Array.Empty<object>();
        if (string.IsNullOrEmpty(template) || !template.Contains("{0}", StringComparison.Ordinal))
            return false;
        // Regex.Escape escapes "{" but not "}", so a placeholder such as "{0}" becomes the four
        // characters \{0} and the pattern on the next line can find it. Spaces and other
        // metacharacters in the template are also escaped, so they match literally.
        var pattern = Regex.Escape(template);
        // Each placeholder becomes a lazy group that needs at least one character. Captures follow
        // the order in which placeholders appear in the text, not their numbers. For example,
        // "Downloading {0} ({1}% · {2} / {3})" yields four groups, from left to right.
        pattern = Regex.Replace(pattern, @"\\\{(\d+)\}", "(.+?)");
        // The ^ and $ anchors force the whole trimmed text to fit the template, so a template
        // never matches just part of a longer message.
        var m = Regex.Match(text, "^" + pattern + "$", RegexOptions.CultureInvariant);
        // Group 0 is the whole match. A count below 2 therefore means the pattern captured no
        // placeholder text.
        if (!m.Success || m.Groups.Count < 2)
            return false;
        // Group 0 is skipped, so args[0] fills {0} and so on, for templates whose placeholders
        // appear in ascending order.
        args = m.Groups.Cast<Group>().Skip(1).Select(g => (object)g.Value).ToArray();
        return args.Length > 0;
    }

    /// <summary>
    /// Normalizes the request and, only when the language actually changes, stores it and notifies
    /// listeners. Null or blank input selects "zh-CN", anything starting with "en" in any case
    /// selects "en-US", and every other value, such as "ja", also selects "zh-CN".
    /// </summary>
    public void Apply(string? language)
    {
        var normalized = string.IsNullOrWhiteSpace(language) ? "zh-CN"
            : language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en-US" : "zh-CN";
        // This runs before the early return, so GatewayNode.PreferEnglish follows the requested
        // language on every call, even when nothing else changes.
        GatewayNode.PreferEnglish = normalized.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        // If the language is unchanged, the culture is still applied. A first call with the
        // default "zh-CN" then still sets the thread UI culture, but no events fire, so repeated
        // calls do not rebuild windows.
        if (string.Equals(_language, normalized, StringComparison.OrdinalIgnoreCase))
        {
            ApplyCulture(normalized);
            return;
        }

        // The field is set before any event is raised, so handlers that call T already see the new
        // language.
        _language = normalized;
        ApplyCulture(normalized);
        // An empty property name tells INotifyPropertyChanged listeners that every property
        // changed. Named bindings such as Login then re-read, and each getter calls T again.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        // Indexer bindings (Loc[Key]) refresh only on the indexer's own property name, "Item".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        // Raised last, after the bindings have refreshed, for windows that rebuild their content
        // instead of relying on bindings.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Sets both the current thread's UI culture and the default for threads created later.
    /// CurrentCulture, which controls number and date formatting, is not touched. Apply only passes
    /// "zh-CN" or "en-US" here, and both are valid culture names.
    /// </summary>
    private static void ApplyCulture(string lang)
    {
        var ci = new System.Globalization.CultureInfo(lang);
        System.Globalization.CultureInfo.CurrentUICulture = ci;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
    }

    // —— 常用绑定 ——
    public string BrandName => T("BrandName");
    /// <summary>
    /// Like BrandName, each of these getters calls T on every read and caches nothing. After Apply
    /// raises PropertyChanged with an empty name, bound controls show the new language without any
    /// per-property event.
    /// </summary>
    public string BrandTagline => T("BrandTagline");
    public string Logout => T("Logout");
    public string LogoutTip => T("LogoutTip");
    public string OccupancyTitle => T("OccupancyTitle");
    public string No => T("No");
    public string Yes => T("Yes");
    public string Later => T("Later");
    public string InstallNow => T("InstallNow");
    public string Cancel => T("Cancel");
    public string Ok => T("Ok");
    public string Close => T("Close");
    public string CopyAll => T("CopyAll");
    public string ServerUrl => T("ServerUrl");
    public string Username => T("Username");
    public string Password => T("Password");
    public string ShowPasswordTip => T("ShowPasswordTip");
    public string PasswordConfirm => T("PasswordConfirm");
    public string Email => T("Email");
    public string EmailCode => T("EmailCode");
    public string Login => T("Login");
    public string Register => T("Register");
    public string ServerWatermark => T("ServerWatermark");
    public string EmailWatermark => T("EmailWatermark");
    public string EmailCodeWatermark => T("EmailCodeWatermark");
    public string ConnectTitle => T("ConnectTitle");
    public string ConnectSubtitle => T("ConnectSubtitle");
    public string Logs => T("Logs");
    public string LogsTip => T("LogsTip");
    public string Node => T("Node");
    public string Refresh => T("Refresh");
    public string RefreshNodesTip => T("RefreshNodesTip");
    public string SplitTunnel => T("SplitTunnel");
    public string Mode => T("Mode");
    public string Duration => T("Duration");
    public string Protocol => T("Protocol");
    public string ViewTraffic => T("ViewTraffic");
    public string Settings => T("Settings");
    public string SettingsHint => T("SettingsHint");
    public string StartOnBoot => T("StartOnBoot");
    public string AutoConnect => T("AutoConnect");
    public string Notifications => T("Notifications");
    public string IgnoreCert => T("IgnoreCert");
    public string KillSwitch => T("KillSwitch");
    public string Support => T("Support");
    public string Help => T("Help");
    public string Devices => T("Devices");
    public string CheckUpdate => T("CheckUpdate");
    public string AccountTitle => T("AccountTitle");
    public string AccountSubtitle => T("AccountSubtitle");
    public string Package => T("Package");
    public string Expiry => T("Expiry");
    public string Status => T("Status");
    public string BuyPlan => T("BuyPlan");
    public string AllProducts => T("AllProducts");
    public string RenewalCycle => T("RenewalCycle");
    public string Alipay => T("Alipay");
    public string Paypal => T("Paypal");
    public string CheckPayment => T("CheckPayment");
    public string TabConnect => T("TabConnect");
    public string TabAccount => T("TabAccount");
    public string TabSettings => T("TabSettings");
    public string Select => T("Select");
    public string DevicesTitle => T("DevicesTitle");
    public string KickOffline => T("KickOffline");
    public string ForceLogoffOthers => T("ForceLogoffOthers");
    public string OrdersTitle => T("OrdersTitle");
    public string ViewBillsOnWeb => T("ViewBillsOnWeb");
    public string OrdersHint => T("OrdersHint");
    public string ShopCycle => T("ShopCycle");
    public string PayMethod => T("PayMethod");
    public string TrafficTitle => T("TrafficTitle");
    public string SessionTraffic => T("SessionTraffic");
    public string TrafficSubtitle => T("TrafficSubtitle");
    public string NowLabel => T("NowLabel");
    public string Average => T("Average");
    public string Maximum => T("Maximum");
    public string ProtocolPackets => T("ProtocolPackets");
    public string LogsWindowTitle => T("LogsWindowTitle");
    public string LogsWindowHint => T("LogsWindowHint");
    public string DebugTraffic => T("DebugTraffic");
    public string DebugTrafficHint => T("DebugTrafficHint");
    public string ExportLog => T("ExportLog");
    public string ClearLog => T("ClearLog");
    public string ClearLogConfirm => T("ClearLogConfirm");
    public string ClearTraffic => T("ClearTraffic");
    public string AlipayTitle => T("AlipayTitle");
    public string AlipayScan => T("AlipayScan");
    public string AlipayAutoRefresh => T("AlipayAutoRefresh");

    /// <summary>
    /// Keys use ordinal, case-sensitive comparison, so callers must match their case exactly.
    /// Entries containing "{n}" serve Format and are also matched in reverse by
    /// TryExtractFormatArgs. Leading spaces in suffix entries such as "CheckAddressRetry" are part
    /// of the text that RemapText strips and appends, so editing them changes which messages match.
    /// Adding an entry whose text duplicates another entry's text affects which key the exact-match
    /// pass in RemapText picks.
    /// </summary>
    private static readonly Dictionary<string, (string Zh, string En)> Table = new(StringComparer.Ordinal)
    {
        ["BrandName"] = ("torledex", "JALNEVO"),
        ["BrandTagline"] = ("HONGKONG VPN SERVICES", "HONGKONG VPN SERVICES"),
        ["WindowTitleDefault"] = ("torledex - SSL VPN", "JALNEVO - SSL VPN"),
        ["WindowTitleLogin"] = ("torledex - 登录", "JALNEVO - Sign in"),
        ["WindowTitleConnect"] = ("torledex - 节点连接", "JALNEVO - Connect"),
        ["Logout"] = ("返回登录", "Sign out"),
        ["LogoutConfirmTitle"] = ("返回登录？", "Sign out?"),
        ["LogoutConfirmMessage"] = ("将断开 VPN 并返回登录页，已保存的账号密码会保留。", "This disconnects the VPN and returns to sign-in. The saved account is kept."),
        ["QuitConfirmTitle"] = ("退出客户端？", "Quit the client?"),
        ["QuitConfirmMessage"] = ("VPN 仍在连接中，退出将断开连接。", "The VPN is still connected. Quitting disconnects it."),
        ["Language"] = ("语言", "Language"),
        ["LogoutTip"] = ("返回登录页（保留已保存的账号密码）", "Return to sign-in (saved account is kept)"),
        ["OccupancyTitle"] = ("同时在线数已满", "Session limit reached"),
        ["No"] = ("否", "No"),
        ["Yes"] = ("是", "Yes"),
        ["Later"] = ("稍后", "Later"),
        ["InstallNow"] = ("立即安装", "Install now"),
        ["Cancel"] = ("取消", "Cancel"),
        ["Ok"] = ("确定", "OK"),
        ["Close"] = ("关闭", "Close"),
        ["Confirm"] = ("确认", "OK"),
        ["CopyAll"] = ("复制全部", "Copy all"),
        ["ServerUrl"] = ("服务器地址", "Server"),
        ["Username"] = ("账号", "Username"),
        ["Password"] = ("密码", "Password"),
        ["Show"] = ("显示", "Show"),
        ["Hide"] = ("隐藏", "Hide"),
        ["ShowPasswordTip"] = ("显示/隐藏密码", "Show or hide password"),
        ["PasswordConfirm"] = ("重复密码", "Confirm password"),
        ["Email"] = ("邮箱", "Email"),
        ["EmailCode"] = ("邮箱验证码", "Email code"),
        ["Login"] = ("登录", "Sign in"),
        ["Register"] = ("注册", "Register"),
        ["ServerWatermark"] = ("https://node.jalnevo.example", "https://node.jalnevo.example"),
        ["EmailWatermark"] = ("用于接收验证码", "Used to receive the code"),
        ["EmailCodeWatermark"] = ("6 位验证码", "6-digit code"),
        ["LoginTitle"] = ("登录", "Sign in"),
        ["RegisterTitle"] = ("注册", "Register"),
        ["LoginSubtitle"] = ("账号与密码保存在本机，下次启动可自动进入节点页。", "Account is saved on this Mac. Next launch can open the node list automatically."),
        ["RegisterSubtitle"] = ("在 App 内完成注册。账号、密码为 6–15 位英文或数字，需邮箱验证码。", "Register in the app. Username and password must be 6–15 letters or digits. Email code required."),
        ["HasAccount"] = ("已有账号？", "Already have an account?"),
        ["NoAccount"] = ("没有账号？", "No account?"),
        ["BackToLogin"] = ("返回登录", "Sign in"),
        ["GetEmailCode"] = ("获取验证码", "Get code"),
        ["ResendEmailCode"] = ("重新发送({0}s)", "Resend ({0}s)"),
        ["ValidatingAccount"] = ("正在验证账号…", "Verifying account…"),
        ["LoginFailedPrefix"] = ("登录失败：", "Sign-in failed: "),
        ["LoginFailedColon"] = ("登录失败: {0}", "Sign-in failed: {0}"),
        ["AccountVerified"] = ("账号验证通过", "Account verified"),
        ["LoginPortalUnreachable"] = ("登录失败：无法连接门户验证账号，请检查网络后重试", "Sign-in failed: cannot reach the portal. Check the network and try again."),
        ["EnterServerUrl"] = ("请输入服务器地址", "Enter the server address"),
        ["EnterUsername"] = ("请输入账号", "Enter the username"),
        ["EnterPassword"] = ("请输入密码", "Enter the password"),
        ["EnterEmail"] = ("请输入邮箱", "Enter the email address"),
        ["EnterValidEmail"] = ("请输入正确的邮箱地址", "Enter a valid email address"),
        ["UsernameRule"] = ("账号须为 6–15 位英文或数字", "Username must be 6–15 letters or digits"),
        ["PasswordRule"] = ("密码须为 6–15 位英文或数字", "Password must be 6–15 letters or digits"),
        ["PasswordMismatch"] = ("两次密码不一致", "Passwords do not match"),
        ["EnterEmailCode"] = ("请输入 6 位邮箱验证码", "Enter the 6-digit email code"),
        ["SendingEmailCode"] = ("正在发送邮箱验证码…", "Sending email code…"),
        ["EmailCodeSent"] = ("验证码已发送，请查收邮箱。", "Code sent. Check your email."),
        ["Registering"] = ("正在注册…", "Registering…"),
        ["RegisterSuccessLogin"] = ("注册成功，正在登录…", "Registered. Signing in…"),
        ["RegisterFailed"] = ("注册失败: {0}", "Registration failed: {0}"),
        ["LoadingNodes"] = ("正在获取节点列表…", "Loading node list…"),
        ["RetryingNodes"] = ("节点列表获取失败，正在重试（{0}/{1}）…", "Node list failed, retrying ({0}/{1})…"),
        ["EmptyOnlineUsingCache"] = ("在线列表为空，使用缓存 {0} 个节点进入…", "Online list is empty. Opening with {0} cached nodes…"),
        ["NoNodesInProfile"] = ("profile.xml 中未解析到任何节点，请检查服务器配置后重试。", "No nodes found in profile.xml. Check the server and try again."),
        ["LoadedNodesEntering"] = ("已加载 {0} 个节点，正在进入…", "Loaded {0} nodes. Opening…"),
        ["NetworkUsingCache"] = ("网络异常，使用缓存 {0} 个节点进入…", "Network error. Opening with {0} cached nodes…"),
        ["CheckAddressRetry"] = (" 请检查地址后重试。", " Check the address and try again."),
        ["ConnectTitle"] = ("节点连接", "Connect"),
        ["ConnectSubtitle"] = ("选择节点后连接", "Choose a node, then connect"),
        ["Logs"] = ("日志", "Logs"),
        ["LogsTip"] = ("查看本次启动后的日志", "View logs from this launch"),
        ["Node"] = ("节点", "Node"),
        ["Refresh"] = ("刷新", "Refresh"),
        ["RefreshNodesTip"] = ("重新下载节点列表（连接中也可刷新，不会断开）", "Reload the node list (works while connected; does not disconnect)"),
        ["SplitTunnel"] = ("智能分流（国内直连，其它走 VPN）", "Smart split (China direct, other traffic via VPN)"),
        ["Mode"] = ("模式", "Mode"),
        ["Duration"] = ("时长", "Duration"),
        ["Protocol"] = ("协议", "Protocol"),
        ["ViewTraffic"] = ("查看流量", "Traffic"),
        ["Split"] = ("分流", "Split"),
        ["Global"] = ("全局", "Global"),
        ["Connect"] = ("连接", "Connect"),
        ["Disconnect"] = ("断开", "Disconnect"),
        ["Connecting"] = ("连接中…", "Connecting…"),
        ["Disconnecting"] = ("断开中…", "Disconnecting…"),
        ["Reconnecting"] = ("重连中…", "Reconnecting…"),
        ["Disconnected"] = ("已断开", "Disconnected"),
        ["PleaseLogin"] = ("请先登录", "Sign in first"),
        ["SelectNodeThenConnect"] = ("请选择节点后连接", "Select a node, then connect"),
        ["PleaseLoginAndSave"] = ("请先登录并保存账号密码", "Sign in and save the account first"),
        ["NoLocalCredentials"] = ("本地无完整凭证，请返回登录页", "No saved credentials. Return to sign-in."),
        ["NoLocalCredentialsAccount"] = ("本地无凭证，无法加载套餐信息", "No saved credentials. Cannot load plan info."),
        ["AutoConnectLog"] = ("[Info] 启动后自动连接", "[Info] Auto-connect after launch"),
        ["LogoutFailed"] = ("返回登录失败: {0}", "Could not return to sign-in: {0}"),
        ["Settings"] = ("设置", "Settings"),
        ["SettingsHint"] = ("关闭窗口后继续在菜单栏运行。开机启动需安装到「应用程序」。", "Closing the window keeps the app in the menu bar. Start at login requires install to Applications."),
        ["StartOnBoot"] = ("登录后自动启动", "Start at login"),
        ["AutoConnect"] = ("启动后自动连接", "Connect on launch"),
        ["Notifications"] = ("系统通知", "Notifications"),
        ["IgnoreCert"] = ("忽略证书检测", "Ignore certificate errors"),
        ["KillSwitch"] = ("Kill Switch（异常断开不恢复路由）", "Kill Switch (do not restore routes after a drop)"),
        ["Support"] = ("客服", "Support"),
        ["Help"] = ("帮助", "Help"),
        ["Devices"] = ("设备管理", "Devices"),
        ["CheckUpdate"] = ("检查更新", "Check for updates"),
        ["AccountTitle"] = ("账户与续费", "Account & renew"),
        ["AccountSubtitle"] = ("门户账户、套餐状态与当前套餐续费", "Portal account, plan status, and renewal"),
        ["Package"] = ("套餐", "Plan"),
        ["Expiry"] = ("到期", "Expires"),
        ["Status"] = ("状态", "Status"),
        ["BuyPlan"] = ("购买套餐", "Buy a plan"),
        ["AllProducts"] = ("全部产品", "All products"),
        ["RenewalCycle"] = ("续费周期", "Renewal period"),
        ["Alipay"] = ("支付宝", "Alipay"),
        ["Paypal"] = ("PayPal", "PayPal"),
        ["CheckPayment"] = ("查询支付", "Check payment"),
        ["PayQr"] = ("二维码支付", "Pay with QR"),
        ["PayPaypal"] = ("去 PayPal 支付", "Pay with PayPal"),
        ["TabConnect"] = ("连接", "Connect"),
        ["TabAccount"] = ("账户", "Account"),
        ["TabSettings"] = ("设置", "Settings"),
        ["Select"] = ("选择", "Select"),
        ["DevicesTitle"] = ("设备管理", "Devices"),
        ["DeviceHint"] = ("个人版同时在线数有限。网站不提供设备列表，此处展示本机。可强制下线同账号其他客户端。", "Personal plans have a limited number of sessions. The site does not list devices, so this Mac is shown here. You can force-logoff other clients on the same account."),
        ["ThisDevice"] = ("本机", "This Mac"),
        ["KickOffline"] = ("踢下线", "Kick"),
        ["ForceLogoffOthers"] = ("强制下线其他客户端", "Force-logoff other clients"),
        ["CannotKickSelf"] = ("不能踢出本机。断开 VPN 即可结束本机会话。", "You cannot kick this Mac. Disconnect the VPN to end this session."),
        ["ForceLogoffConfirm"] = ("将强制下线同账号其他在线客户端。网站不提供设备列表，无法指定某一台。是否继续？", "This force-logoffs other online clients on the same account. The site does not list devices, so a specific machine cannot be chosen. Continue?"),
        ["OccupancyDialogMessage"] = ("登录页已验证账号密码。本次连接被网关拒绝，通常是其他客户端仍占着名额（含异常离线未释放）。是否强制下线其他客户端，然后重新连接？", "The account was verified on the sign-in page. The gateway rejected this connection, usually because another client still holds the slot (including a stale session). Force-logoff other clients and reconnect?"),
        ["OccupancyDismissed"] = ("未下线其他客户端。可在设备管理中稍后强制下线。", "Other clients were not logged off. You can force-logoff later in Devices."),
        ["LoginBeforeLogoff"] = ("请先登录后再下线其他设备", "Sign in before logging off other devices"),
        ["ForceLogoffRunning"] = ("正在强制下线其他客户端…", "Force-logging off other clients…"),
        ["ForceLogoffRequested"] = ("已请求强制下线其他客户端", "Force-logoff requested"),
        ["ForceLogoffReconnect"] = ("其他客户端已下线，正在重新连接…", "Other clients logged off. Reconnecting…"),
        ["ForceLogoffFailed"] = ("下线其他客户端失败", "Could not log off other clients"),
        ["PortalLogoffNeedLogin"] = ("请先登录后再下线其他设备", "Sign in before logging off other devices"),
        ["PortalLogoffNeedPortal"] = ("无法登录门户", "Could not sign in to the portal"),
        ["PortalLogoffLoginFailed"] = ("门户登录失败，无法下线其他设备", "Portal sign-in failed. Cannot log off other devices."),
        ["PortalLogoffHttp"] = ("门户登录状态异常（HTTP {0}）", "Unexpected portal login status (HTTP {0})"),
        ["OrdersTitle"] = ("订单与账单", "Orders & billing"),
        ["ViewBillsOnWeb"] = ("在网站查看账单", "View bills on the website"),
        ["OrdersHint"] = ("本机保存的下单记录。网站暂未提供订单列表接口。", "Orders saved on this Mac. The site does not provide an order-list API yet."),
        ["OrderNoFormat"] = ("订单号 {0}", "Order {0}"),
        ["OrderPending"] = ("待支付", "Pending"),
        ["ShopTitle"] = ("订购套餐", "Order a plan"),
        ["ShopOrderTitle"] = ("订购：{0}", "Order: {0}"),
        ["ShopCycle"] = ("订购周期", "Billing period"),
        ["PayMethod"] = ("支付方式", "Payment"),
        ["TrafficTitle"] = ("流量", "Traffic"),
        ["SessionTraffic"] = ("本次连接流量", "This session"),
        ["TrafficSubtitle"] = ("实时带宽 · 最近 4 小时，断开后仍保留", "Live bandwidth · last 4 hours, kept after disconnect"),
        ["NowLabel"] = ("当前", "Now"),
        ["Average"] = ("平均", "Avg"),
        ["Maximum"] = ("最大", "Max"),
        ["ProtocolPackets"] = ("协议数据包量", "Protocol packets"),
        ["TotalTraffic"] = ("总流量 {0}", "Total {0}"),
        ["NoTunnelPackets"] = ("尚未产生隧道数据包", "No tunnel packets yet"),
        ["MostlyUdp"] = ("当前主要走 UDP/DTLS", "Mostly UDP/DTLS"),
        ["MostlyTcp"] = ("当前主要走 TCP/CSTP", "Mostly TCP/CSTP"),
        ["UdpAndTcp"] = ("UDP 与 TCP 都在承载数据", "UDP and TCP are both carrying data"),
        ["PacketsUnit"] = ("包", "pkts"),
        ["ChartWindow"] = ("{0} / 4h", "{0} / 4h"),
        ["LogsWindowTitle"] = ("会话日志", "Session log"),
        ["LogsWindowHint"] = ("日志会保留上次会话。可导出为 txt，或清空。关闭调试时只显示简短时间线。", "The previous session stays in this window. Export a txt file, or clear it. With Debug off, only the short timeline is shown."),
        ["DebugTraffic"] = ("调试", "Debug"),
        ["DebugTrafficHint"] = ("开启后在流量图下分开显示 TLS 与 DTLS，并记录完整连接过程。关闭时日志只保留简短时间线：正在连接、已连接、重连、断开和错误。日志窗口和导出都使用这一份。", "When on, the traffic window splits TLS and DTLS and the log keeps the full connection trace. When off, the log keeps a short timeline: connecting, connected, reconnect, disconnect, and errors. The log window and export use that same text."),
        ["ExportLog"] = ("导出", "Export"),
        ["ClearLog"] = ("清空", "Clear"),
        ["ClearLogConfirm"] = ("再点一次确认清空", "Click again to confirm"),
        ["ClearTraffic"] = ("清除流量图", "Clear traffic chart"),
        ["AlipayTitle"] = ("支付宝扫码付款", "Alipay QR payment"),
        ["AlipayScan"] = ("请使用支付宝扫码付款", "Scan with Alipay to pay"),
        ["AlipayAutoRefresh"] = ("支付完成后将自动刷新账户", "The account refreshes automatically after payment"),
        ["CachedNodesUpdating"] = ("已加载缓存 {0} 个节点，正在更新…", "Loaded {0} cached nodes. Updating…"),
        ["LoadedNodes"] = ("已加载 {0} 个节点", "Loaded {0} nodes"),
        ["NoNodesRetry"] = ("未解析到节点，请点击「刷新」重试", "No nodes parsed. Tap Refresh and try again."),
        ["NoNodes"] = ("无可用节点", "No nodes available"),
        ["EmptyOnlineKeepCache"] = ("在线列表为空，仍使用缓存 {0} 个节点", "Online list is empty. Still using {0} cached nodes"),
        ["NetworkKeepCache"] = ("网络更新失败，仍使用缓存 {0} 个节点", "Network update failed. Still using {0} cached nodes"),
        ["LoadNodesFailedRetry"] = (" 可点击「刷新」重试", " Tap Refresh to try again."),
        ["LoadNodesFailed"] = ("获取节点失败", "Could not load nodes"),
        ["LoadNodesFailedDetail"] = ("获取节点列表失败: {0}。可点击「刷新」重试", "Could not load nodes: {0}. Tap Refresh to try again."),
        ["CheckingUpdate"] = ("正在检查更新…", "Checking for updates…"),
        ["AlreadyLatest"] = ("已是最新 macOS 版（macos-v{0}）", "Already the latest macOS build (macos-v{0})"),
        ["UpdateNoPkg"] = ("发现 macOS 新版本 {0}，但没有安装包", "macOS {0} is available, but no installer package was found"),
        ["UpdateNoHash"] = ("发现新版本 {0}，但清单缺少 sha256，已拒绝安装", "New version {0} is missing sha256 in the manifest; install refused"),
        ["UpdateCheckAllRoutesFailed"] = ("检查更新失败：所有 GitHub 线路都不可用", "Update check failed: no GitHub route is available"),
        ["DownloadingUpdate"] = ("发现 {0}，正在下载安装包…", "Found {0}. Downloading the installer…"),
        ["UpdateDialogTitle"] = ("发现新版本 {0}", "Update available {0}"),
        ["UpdateDialogMessage"] = ("安装包已下载（当前 macos-v{0}）。\n安装前请先断开 VPN（确认后客户端会自己退出）。是否打开安装程序？", "The installer is downloaded (current macos-v{0}).\nDisconnect VPN first. The client will quit after you confirm. Open the installer?"),
        ["UpdateNotifyBody"] = ("发现新版本 {0}，可在应用内确认安装。", "Update {0} is ready. Confirm install in the app."),
        ["UpdateCancelled"] = ("已取消检查更新", "Update check cancelled"),
        ["UpdateCheckFailed"] = ("检查更新失败: {0}", "Update check failed: {0}"),
        ["InstallerMissing"] = ("安装包不存在，请重新检查更新", "Installer is missing. Check for updates again."),
        ["InstallerOpened"] = ("已打开安装程序，客户端即将退出以便完成覆盖。", "Installer opened. The client will quit so the update can replace it."),
        ["InstallerOpenFailed"] = ("打开安装程序失败: {0}", "Could not open the installer: {0}"),
        ["UpdateLaterHint"] = ("已下载新版本，可稍后在「设置 → 检查更新」安装。", "Update downloaded. Install later from Settings → Check for updates."),
        ["DownloadingTagged"] = ("正在下载 {0}（{1}% · {2} / {3}）", "Downloading {0} ({1}% · {2} / {3})"),
        ["DownloadingTaggedPartial"] = ("正在下载 {0}（{1}）", "Downloading {0} ({1})"),
        ["NoLocalAccount"] = ("本地无账号密码", "No saved username or password"),
        ["LoadingAccount"] = ("正在加载账户…", "Loading account…"),
        ["NoCycleSuffix"] = ("（当前无可选周期）", " (no periods available)"),
        ["AccountFetchFailed"] = ("获取失败", "Failed"),
        ["AccountNetworkError"] = ("网络错误", "Network error"),
        ["AccountPortalUnreachable"] = ("无法连接门户，请检查网络", "Cannot reach the portal. Check the network."),
        ["LoadAccountFirst"] = ("请先成功加载账户信息", "Load account info first"),
        ["SelectRenewalCycle"] = ("请选择续费周期", "Select a renewal period"),
        ["SelectProductCycle"] = ("请选择产品周期", "Select a product period"),
        ["CreatingOrder"] = ("正在创建订单…", "Creating order…"),
        ["OrderNoPayUrl"] = ("下单成功但未返回支付链接", "Order created, but no payment link was returned"),
        ["AlipayPayHint"] = ("请使用支付宝扫码付款，完成后将自动刷新", "Scan with Alipay to pay. The account will refresh automatically."),
        ["PaypalOpened"] = ("已打开 PayPal 页面（订单 {0}）。完成后点「查询支付」。", "PayPal opened (order {0}). Tap Check payment when done."),
        ["OrderFailed"] = ("下单失败: {0}", "Order failed: {0}"),
        ["NoPendingOrder"] = ("没有待查询的订单", "No pending order to check"),
        ["PaymentRefreshing"] = ("支付成功，正在刷新账户…", "Paid. Refreshing account…"),
        ["PaymentUpdated"] = ("支付成功，账户已更新", "Paid. Account updated."),
        ["OrderNotPaid"] = ("订单 {0} 尚未支付完成，请稍后再查", "Order {0} is not paid yet. Check again later."),
        ["QueryFailed"] = ("查询失败: {0}", "Lookup failed: {0}"),
        ["CatalogConfirm"] = ("确定", "OK"),
        ["CatalogContinue"] = ("已了解，继续订购", "I understand, continue"),
        ["Expired"] = ("已过期", "Expired"),
        ["Active"] = ("有效", "Active"),
        ["NotOpened"] = ("未开通", "Not opened"),
        ["FreeTrial"] = ("免费体验", "Free trial"),
        ["PersonalExpired"] = ("个人会员（已过期）", "Personal (expired)"),
        ["PersonalMember"] = ("个人会员", "Personal"),
        ["PackageNumber"] = ("套餐 #{0}", "Plan #{0}"),
        ["QrFailed"] = ("订单已创建，但无法生成二维码: {0}", "Order created, but the QR code could not be generated: {0}"),
        ["StatusNotLoaded"] = ("未加载", "Not loaded"),
        ["NoCycles"] = ("暂无可用周期", "No periods available"),
        ["RenewPro"] = ("当前为 Pro 专业版：选择续费月数", "Current plan is Pro. Choose renewal months."),
        ["RenewFourK"] = ("当前为 4K/VR 网课版：选择续费周期", "Current plan is 4K/VR. Choose a renewal period."),
        ["RenewPersonal"] = ("续费当前个人客户版，选择周期后支付", "Renew the current Personal plan. Choose a period, then pay."),
        ["FamilyPersonalTitle"] = ("个人客户版", "Personal"),
        ["FamilyPersonalIntro"] = ("允许 1 台设备同时连接，不限流量。最高 10M 连接速率，可流畅观看 1080P 视频。", "1 device at a time, unlimited traffic. Up to 10 Mbps, enough for 1080p."),
        ["FamilyFourKTitle"] = ("4K/VR 网课版", "4K/VR"),
        ["FamilyFourKIntro"] = ("允许 1 台设备同时连接，不限流量。20M 连接速率，可流畅观看 4K 及 VR 视频。", "1 device at a time, unlimited traffic. 20 Mbps for 4K and VR."),
        ["FamilyProTitle"] = ("Pro 专业版", "Pro"),
        ["FamilyProIntro"] = ("一个账号支持 5 个用户同时使用。最高 10M 连接速率，不限流量。不参加平台长期免费使用计划；会员到期前无法改订个人客户版。", "One account, 5 users at a time. Up to 10 Mbps, unlimited traffic. Not in the long-term free plan. Cannot switch to Personal before expiry."),
        ["ProBlockedTitle"] = ("【暂不符合】", "Not eligible yet"),
        ["ProBlockedBody"] = ("如您需要升级或降级产品可注册新账户进行订购或等待账户当前账期结束再进行升级或降级。\n\n1，您需要使用一个未处于会员期的账户（会员期状态包括免费体验、推广好友获赠时长和订购个人客户版会员）\n\n2，如果您的账户处于会员期，建议重新注册一个账户，或等待本账户到期后，在使用该账户直接订购Pro专业版。\n\n感谢您的支持，如有问题，请联络客服中心。", "To upgrade or downgrade, register a new account or wait until the current term ends.\n\n1. Use an account that is not in a paid term (trial, referral bonus, or Personal).\n\n2. If this account is still in term, register another account, or wait until it expires and then order Pro.\n\nContact support if you need help."),
        ["ProConfirmTitle"] = ("Pro专业版订购声明", "Pro order notice"),
        ["ProConfirmBody"] = ("感谢您关注威伯斯云Pro专业版！\n\nPro专业版具有区别个人客户版的功能，包括最多5个设备同时使用，更大的可用带宽、更高的优先级等特点，符合您对于高级VPN的需求。\n\nPro专业版账户，不参加平台长期免费使用计划\n\nPro专业版账户在会员到期前，将无法订购个人客户版业务；\n\n感谢您的支持，如有问题，请联络客服中心。", "Thanks for considering JALNEVO Pro.\n\nPro differs from Personal: up to 5 devices, more bandwidth, and higher priority.\n\nPro is not in the long-term free plan.\n\nYou cannot order Personal until the Pro term ends.\n\nContact support if you need help."),
        ["MonthsFormat"] = ("{0}个月（{1}）  {2}", "{0} months ({1})  {2}"),
        ["AccountExpiredTitle"] = ("账户已过期", "Account expired"),
        ["AccountExpiredBody"] = ("您的账户已过期（到期时间：{0}），请续费后继续使用。", "Your account expired on {0}. Renew to continue."),
        ["AccountExpiringTitle"] = ("账户即将到期", "Account expiring soon"),
        ["AccountExpiringBody"] = ("您的账户将于 {0} 到期，剩余不足{1}天（约 {2} 天）。请及时续费以免影响使用。", "Your account expires on {0}, less than {1} days left (about {2} days). Renew to avoid interruption."),
        ["ExpiryLater"] = ("稍后再说", "Not now"),
        ["ExpiryContinueConnect"] = ("继续连接", "Connect anyway"),
        ["NeedNodeSelected"] = ("请先成功加载并选择节点", "Load and select a node first"),
        ["ConnectingNow"] = ("正在连接…", "Connecting…"),
        ["ConnectSuccess"] = ("连接成功", "Connected"),
        ["ConnectFailed"] = ("连接失败", "Connection failed"),
        ["DisconnectFailed"] = ("断开失败: {0}", "Disconnect failed: {0}"),
        ["ConnectedTo"] = ("已连接到 {0}", "Connected to {0}"),
        ["NotifyConnected"] = ("已连接", "Connected"),
        ["NotifyDisconnected"] = ("已断开", "Disconnected"),
        ["NotifyConnectFailed"] = ("连接失败", "Connection failed"),
        ["OccupiedMessage"] = ("其他设备占用了连接名额（含异常离线未释放的会话），网关拒绝了本机登录。", "Another device is using this account’s slot (including a stale session). The gateway rejected this Mac."),
        ["Timeout"] = ("连接超时，请检查网络或服务器地址", "Connection timed out. Check the network or server address."),
        ["ServerUnreachable"] = ("无法连接到 VPN 服务器，请检查地址和网络", "Cannot reach the VPN server. Check the address and network."),
        ["CertificateError"] = ("服务器证书验证失败，请联系管理员", "Server certificate check failed. Contact support."),
        ["GenericConnectFailed"] = ("连接失败，请稍后重试", "Connection failed. Try again later."),
        ["SendCodeFailed"] = ("发送验证码失败", "Could not send the code"),
        ["RegisterFailedFallback"] = ("注册失败", "Registration failed"),
        ["GetAccountFailed"] = ("获取账户信息失败", "Could not load account info"),
        ["AccountLookupTimeout"] = ("账户查询超时，请稍后重试", "Account lookup timed out. Try again later."),
        ["PortalUnreachable"] = ("无法连接门户验证账号，请检查网络后重试", "Cannot reach the portal to verify the account. Check the network and try again."),
        ["WrongPassword"] = ("账号或密码不正确", "Incorrect username or password"),
        ["AccountLookupFailed"] = ("账户查询失败: {0}", "Account lookup failed: {0}"),
        ["GetProductsFailed"] = ("获取套餐列表失败", "Could not load plans"),
        ["CreateOrderFailed"] = ("下单失败", "Could not create the order"),
        ["PortalHttp"] = ("门户接口 HTTP {0}", "Portal HTTP {0}"),
        ["PortalBadJson"] = ("门户接口返回格式异常", "Unexpected portal response"),
        ["StartOnBootNoApp"] = ("未找到应用包，请先安装到「应用程序」后再开启开机启动。", "App bundle not found. Install to Applications before enabling start at login."),
        ["StartOnBootWrote"] = ("已写入登录项：{0}", "Login item written: {0}"),
        ["StartOnBootOff"] = ("已关闭开机启动", "Start at login is off"),
        ["StartOnBootFailed"] = ("写入登录项失败: {0}", "Could not write the login item: {0}"),
        ["TrayShow"] = ("显示主窗口", "Show window"),
        ["TrayControl"] = ("VPN 控制", "VPN"),
        ["TrayConnect"] = ("连接", "Connect"),
        ["TrayDisconnect"] = ("断开", "Disconnect"),
        ["TrayQuit"] = ("退出", "Quit"),
        ["TrayKeepRunning"] = ("已在菜单栏继续运行，点击图标可打开窗口。", "Still running in the menu bar. Click the icon to open the window."),
        ["TrayTooltip"] = ("torledex - {0}{1}", "JALNEVO - {0}{1}"),
    };
}
