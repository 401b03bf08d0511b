/*
 * Enumerates twenty-two commands, beginning with None, which as the first member is the zero value
 * any unset field of this type holds.
 */
namespace Cylavel
{
    // What a control does.
    internal enum Command
    {
        None,
        StartHost,
        StopHost,
        SignIn,
        CancelLink,
        OpenLinkPage,
        UseCode,
        SignInInstead,
        Link,
        Unlink,
        AllowFirewall,
        InstallPriority,
        InstallController,
        Advanced,
        Diagnostics,
        ConnectViewer,
        OpenDashboard,
        OpenWindow,
        Quit,
        Update,
        CancelUpdate,
        UpdateLater,
    }
}
