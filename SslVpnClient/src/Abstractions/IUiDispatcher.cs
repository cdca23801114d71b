/*
 * Lets non-UI code check whether it has UI access and queue actions for the UI side.
 */
using System;

namespace SslVpnClient.Abstractions;

public interface IUiDispatcher
{
    bool CheckAccess();

    void Post(Action action);
}
