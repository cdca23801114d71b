/*
 * Converts passwords to and from a stored protected form; Unprotect can also take a legacy
 * plain-text value, and both directions may yield null.
 */
namespace SslVpnClient.Abstractions;

public interface IPasswordProtector
{
    string? Protect(string password);

    string? Unprotect(string? protectedPassword, string? legacyPlainPassword = null);
}
