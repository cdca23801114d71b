/*
 * Downloads profile.xml from the normalized server URL and turns each HostEntry element, at any
 * depth and in any namespace, into a GatewayNode. Entries without a host address are dropped.
 * Network, timeout, XML, URL and invalid-operation failures all become ProfileLoadException with a
 * localized message.
 */
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using SslVpnClient.Models;

namespace SslVpnClient.Services;

/// <summary>The node list could not be loaded; the message is ready for the user.</summary>
public sealed class ProfileLoadException : Exception
{
    public ProfileLoadException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>Reads the gateway nodes from the server's AnyConnect profile ({server}/profile.xml).</summary>
public sealed class VpnProfileService
{
    private readonly HttpClient _http;

    public VpnProfileService(HttpClient http)
    {
        _http = http;
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<IReadOnlyList<GatewayNode>> LoadProfileFromServerAsync(string serverUrl)
    {
        try
        {
            var xml = await _http.GetStringAsync(ConfigurationService.NormalizeServerUrl(serverUrl) + "/profile.xml")
                .ConfigureAwait(false);
            // Matching on LocalName ignores any XML namespace the profile declares.
            return XDocument.Parse(xml).Descendants()
                .Where(e => e.Name.LocalName == "HostEntry")
                .Select(e => new GatewayNode
                {
                    Name = Child(e, "HostName") ?? string.Empty,
                    Address = Child(e, "HostAddress") ?? string.Empty,
                    UserGroup = Child(e, "UserGroup"),
                })
                .Where(n => n.Address.Length > 0)
                .ToList();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or XmlException or UriFormatException or InvalidOperationException)
        {
            throw new ProfileLoadException(AppLocalization.Current.T("LoadNodesFailed"), e);
        }
    }

    /// <summary>
    /// Takes the first direct child with that local name and trims its text; it returns null when
    /// the child is absent, so UserGroup can stay null.
    /// </summary>
    private static string? Child(XElement entry, string name) =>
        entry.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value.Trim();
}
