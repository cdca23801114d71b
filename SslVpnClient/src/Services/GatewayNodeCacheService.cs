/*
 * Caches node lists on disk, keyed by server. The URL is normalized and lowercased, hashed with
 * SHA-256, and the first 16 hex characters name the file. A load returns null when the file is
 * missing or holds invalid JSON, and also on an IOException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SslVpnClient.Models;

namespace SslVpnClient.Services;

/// <summary>The last node list loaded from each server, one JSON file per server.</summary>
public sealed class GatewayNodeCacheService
{
    public async Task<IReadOnlyList<GatewayNode>?> TryLoadAsync(string serverUrl)
    {
        try
        {
            var path = PathFor(serverUrl);
            if (!File.Exists(path))
                return null;
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<List<GatewayNode>>(stream).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return null;
        }
    }

    public Task SaveAsync(string serverUrl, IReadOnlyList<GatewayNode> nodes) =>
        File.WriteAllTextAsync(PathFor(serverUrl), JsonSerializer.Serialize(nodes));

    private static string PathFor(string serverUrl)
    {
        var key = ConfigurationService.NormalizeServerUrl(serverUrl).ToLowerInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return Path.Combine(AppPaths.GetConfigDirectory(), "nodes-" + hash[..16] + ".json");
    }
}
