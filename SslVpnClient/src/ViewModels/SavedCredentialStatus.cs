/*
 * Status of saved credentials: none saved, accepted, rejected at login, or unverified because
 * connecting failed.
 */
using System.ComponentModel;

namespace SslVpnClient.ViewModels;

public enum SavedCredentialStatus
{
    [Description("未保存")]
    Missing,

    [Description("已通过验证")]
    Accepted,

    [Description("登录被拒绝")]
    Rejected,

    [Description("连接异常")]
    Unreachable
}
