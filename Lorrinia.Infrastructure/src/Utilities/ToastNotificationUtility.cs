using Microsoft.Toolkit.Uwp.Notifications;

using Lorrinia.Entities.Enums;

namespace Lorrinia.Infrastructure.Utilities;

public static class ToastNotificationUtility
{
    //
    // Summary:
    //     Send a toast notification to the user about VPN connection state.
    //
    // Parameters:
    //   state:
    //     The state of the VPN connection.
    public static void SendToastNotification(ConnectionState state)
    {
        // States other than Connected and Disconnected show no notification.
        if (state == ConnectionState.Disconnected)
        {
            // The "action" argument reaches the app's toast activation handler when the user
            // clicks the notification.
            new ToastContentBuilder().AddArgument("action", "viewConversation").AddText("VPN Connection changed").AddText("You have been disconnected from the VPN")
                .Show();
        }
        else if (state == ConnectionState.Connected)
        {
            new ToastContentBuilder().AddArgument("action", "viewConversation").AddText("VPN Connection changed").AddText("You have successfully connected to the VPN.")
                .Show();
        }
    }
}
