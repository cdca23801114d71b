/*
 * Loads and saves the two JSON files in the config folder. Reads tolerate missing or damaged files
 * by returning defaults, and writes go through a temporary file and a rename. The password is
 * encrypted through IPasswordProtector on save and decrypted on load.
 */
using System.Text.Json;
using SslVpnClient.Abstractions;
using SslVpnClient.Models;

namespace SslVpnClient.Services;

/// <summary>config.json (account, server, last connection) and settings.json (app settings).</summary>
public sealed class ConfigurationService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IPasswordProtector _protector;

    public ConfigurationService(IPasswordProtector protector)
    {
        _protector = protector;
    }

    private static string ConfigPath => Path.Combine(AppPaths.GetConfigDirectory(), "config.json");
    private static string SettingsPath => Path.Combine(AppPaths.GetConfigDirectory(), "settings.json");

    public async Task<ConnectionConfig> LoadAsync()
    {
        var config = await ReadAsync<ConnectionConfig>(ConfigPath).ConfigureAwait(false);
        // An old file holding only "Password": "x" loads with LegacyPassword x and no protected
        // value, so Password becomes x. The next SaveAsync encrypts it and drops the plain entry.
        config.Password = _protector.Unprotect(config.ProtectedPassword, config.LegacyPassword) ?? string.Empty;
        return config;
    }

    public Task SaveAsync(ConnectionConfig config)
    {
        // Changes the passed config in place; an empty password stores no protected value.
        config.ProtectedPassword = string.IsNullOrEmpty(config.Password) ? null : _protector.Protect(config.Password);
        config.LegacyPassword = null;
        return WriteAsync(ConfigPath, config);
    }

    /// <summary>The first read saves the defaults, so every later read has the same new device id.</summary>
    public async Task<AppSettings> LoadSettingsAsync()
    {
        // A file that exists but cannot be read yields defaults that are not written back.
        if (File.Exists(SettingsPath))
            return await ReadAsync<AppSettings>(SettingsPath).ConfigureAwait(false);
        var settings = new AppSettings();
        await SaveSettingsAsync(settings).ConfigureAwait(false);
        return settings;
    }

    public Task SaveSettingsAsync(AppSettings settings) => WriteAsync(SettingsPath, settings);

    /// <summary>Trims, adds https:// when no scheme is given and drops trailing slashes.</summary>
    public static string NormalizeServerUrl(string url)
    {
        var text = (url ?? string.Empty).Trim();
        if (text.Length == 0)
            return text;
        if (!text.Contains("://", StringComparison.Ordinal))
            text = "https://" + text;
        return text.TrimEnd('/');
    }

    private static async Task<T> ReadAsync<T>(string path) where T : new()
    {
        try
        {
            if (!File.Exists(path))
                return new T();
            await using var stream = File.OpenRead(path);
            // A file holding the JSON literal null also yields a new default instance.
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions).ConfigureAwait(false) ?? new T();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new T();
        }
    }

    private static async Task WriteAsync<T>(string path, T value)
    {
        // Writing a uniquely named temp file and then replacing the target means a reader never
        // sees a half-written file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(value, JsonOptions)).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }
}
