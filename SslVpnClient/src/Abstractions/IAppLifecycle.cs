/*
 * Lets update code ask the app to close so an installer can run.
 */
namespace SslVpnClient.Abstractions;

/// <summary>更新安装等需要结束主进程的场景。</summary>
public interface IAppLifecycle
{
    void ExitForInstall();
}
