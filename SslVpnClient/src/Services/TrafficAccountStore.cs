using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SslVpnClient.Services;

/// <summary>
/// Locates this portal account's traffic replay file.
///
/// A single shared file would have one account show another account's figures right after a
/// switch. The key combines the server and the account name, so two accounts on the same
/// server still do not share a cache.
/// </summary>
public static class TrafficAccountStore
{
    public static string FileName(string server, string username)
    {
        // Server is lowercased but username is not, so names differing only in case get separate
        // files. Null counts as empty, and the newline keeps the two parts from running together.
        var raw = (server ?? "").Trim().ToLowerInvariant() + "\n" + (username ?? "").Trim();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
        // Keeps 16 hex chars (64 bits of SHA-256), giving a 29-char name such as "traffic-" + 16
        // hex + ".json".
        return "traffic-" + hash[..16] + ".json";
    }

    public static string PathFor(string server, string username)
        => Path.Combine(AppPaths.GetConfigDirectory(), FileName(server, username));
}
