/*
 * Kinds of mirror route for reaching GitHub; the Default list uses Direct, Prefix and KkGithub.
 */
namespace SslVpnClient.Services.GitHub;

public enum GitHubVia
{
    Direct,
    Prefix,
    KkGithub,
    JsDelivr
}
