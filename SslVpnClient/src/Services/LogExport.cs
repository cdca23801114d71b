/*
 * Builds the text of an exported log: seven "key: value" header lines, a blank line, then the raw
 * log unchanged. The header covers product, version, build, OS, model, the debug flag and the
 * local time of export.
 */
using System.Text;

namespace SslVpnClient.Services;

/// <summary>Text of an exported log: a header of key: value lines, then the log.</summary>
public static class LogExport
{
    public static string Compose(string product, string version, string build, string os, string model, bool debug, string raw)
    {
        var sb = new StringBuilder();
        sb.Append("product: ").AppendLine(product);
        sb.Append("version: ").AppendLine(version);
        sb.Append("build: ").AppendLine(build);
        sb.Append("os: ").AppendLine(os);
        sb.Append("model: ").AppendLine(model);
        // The flag is written as "on" or "off" rather than as a boolean literal.
        sb.Append("debug: ").AppendLine(debug ? "on" : "off");
        sb.Append("exported: ").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine();
        sb.Append(raw);
        return sb.ToString();
    }
}
