namespace Lorrinia.SharedResources.Strings;

/// <summary>
/// The texts of dialogs, banners and notifications, looked up by key. Placeholders such as
/// {version}, {progress}, &lt;number&gt; and &lt;br&gt; are left in place for the callers to replace.
/// </summary>
public static class NotificationText
{
    /// <summary>
    /// Returns null for a key that is not in the table.
    /// </summary>
    public static string? GetText(string key)
    {
        return Texts.TryGetValue(key, out string? text) ? text : null;
    }

    private static readonly Dictionary<string, string> Texts = new()
    {
        // Sign-out and quit dialogs. The confirm step asks for the code an admin hands out when
        // signing out is disabled; RetryMessage counts down the seconds in <number>.
        ["SignOutTitle"] = "Sign out",
        ["SignOutDescription"] = "Are you sure you want to sign out? Your VPN connection will be closed.",
        ["SignOutConfirmTitle"] = "Enter sign-out code",
        ["SignOutConfirmDescription"] = "Signing out has been disabled by your admin. Enter the 6-digit code from your admin to sign out.",
        ["QuitTitle"] = "Quit Lorrinia",
        ["QuitDescription"] = "Are you sure you want to quit? Your VPN connection will be closed.",
        ["QuitConfirmDescription"] = "Quitting has been disabled by your admin. Enter the 6-digit code from your admin to quit.",
        ["RetryMessage"] = "The code is not valid. Try again in <number> seconds.",

        // Reconnecting banner; <br> becomes a line break.
        ["KillSwitchReconnectTitle"] = "Connection lost",
        ["KillSwitchReconnectMessage"] = "Kill Switch is blocking internet traffic until the VPN is back.<br>Lorrinia is reconnecting you.",
        ["KillSwitchReconnectProcessingMessage"] = "Reconnecting...",

        ["NetworkDownTitle"] = "No internet connection.",
        ["NetworkDownMessage"] = "Check your network. Lorrinia will carry on when the connection is back.",

        // Update banner and notification.
        ["UpdateTitle"] = "Update available",
        ["UpdateMessage"] = "Version {version} is ready to install.",
        ["UpdateDownloadContent"] = "Update now",
        ["UpdateDownloadingContent"] = "Updating...",
        ["NewVersionAvailableMessage"] = "A new version is available!",
        ["UpdateProcessingMessage"] = "Downloading {progress}%",

        // Connection errors: the title is shown highlighted, the message below it.
        ["TitleConnectionFailed"] = "Connection failed.",
        ["MessageConnectionFailed"] = "Lorrinia could not connect to this network. Try again, or contact your admin if it keeps failing.",
        ["TitleNoGateways"] = "No gateways available.",
        ["MessageNoGateways"] = "This network has no active gateway right now. Try again later or contact your admin.",
        ["TitleRemovedNetworkAccess"] = "Your access to this network was removed.",
        ["Message1"] = "Contact your admin for more information.",

        // Device posture check: ColoredTitle1 heads the notification, each Title line names the
        // failed rule, and the Server form goes to the posture report.
        ["ColoredTitle1"] = "Device posture check failed.",
        ["TitleAntivirus"] = "Antivirus {antivirusName} is not running on your device.",
        ["TitleAntivirusServer"] = "Antivirus {antivirusName} is not running.",
        ["TitleFileExists"] = "Required file {fileName} is missing from your device.",
        ["TitleFileExistsServer"] = "Required file {fileName} was not found.",
        ["TitleCertificate"] = "Required certificate {certificateName} is not installed on your device.",
        ["TitleCertificateServer"] = "Required certificate {certificateName} was not found.",
        ["TitleDiskEncryption"] = "Disk encryption is not turned on for your device.",
        ["TitleDiskEncryptionServer"] = "Disk encryption is off.",
        ["TitleProcessRunning"] = "Required process {processName} is not running on your device.",
        ["TitleProcessRunningServer"] = "Required process {processName} is not running.",
        ["TitleDevicePosture"] = "Your device does not have the required registry setting.",
        ["TitleDevicePostureServer"] = "Registry check failed.",
        ["TitleWinSecurity"] = "Windows Security protection is not turned on for your device.",
        ["TitleWinSecurityServer"] = "Windows Security Center check failed.",
        ["TitleOSVersion"] = "Your Windows version does not meet the requirement.",
        ["TitleOSVersionServer"] = "OS version requirement not met.",
        ["TitleActiveDirectoryAssociation"] = "Your device is not joined to the required domain.",
        ["TitleActiveDirectoryAssociationServer"] = "Active Directory domain does not match."
    };
}
