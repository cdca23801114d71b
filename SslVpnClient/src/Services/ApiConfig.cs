namespace SslVpnClient.Services;

public static class ApiConfig
{
    /// <summary>Portal base address; JALNEVO_PORTAL_URL overrides the built-in one.</summary>
    public static string PortalBaseUrl =>
        Environment.GetEnvironmentVariable("JALNEVO_PORTAL_URL") is { Length: > 0 } url
            ? url
            : "https://portal.jalnevo.example";
}
