namespace SslVpnClient.Services.GitHub;
