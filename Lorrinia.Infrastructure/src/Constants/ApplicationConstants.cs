/*
 * Holds the client's fixed settings: service endpoints, sign-in links, command-line switches,
 * adapter descriptions, timeouts and file locations. Version and architecture are read once from
 * the running process when the class is first used. Data-file paths are built by joining a
 * machine-wide application-data folder with the file names declared above them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Lorrinia.Infrastructure.Constants;

public static class ApplicationConstants
{
    /// <summary>
    /// Taken from the entry assembly, so it reports the launched executable's version rather than
    /// this library's.
    /// </summary>
    public static Version Version { get; } = Assembly.GetEntryAssembly().GetName().Version;
    public static Architecture Architecture { get; } = RuntimeInformation.ProcessArchitecture;

    public const string Name = "Lorrinia";
    public const string ApiDomain = "https://backend.example";
    public const string WebsiteDomain = "https://app.example";
    public const string SocketUrl = "wss://backend.example";
    public const string UserGuideLink = "https://docs.example";
    public const string SignInLink = "https://app.example/sign-in/workspace?redirectUrl=Lorrinia";
    public const string SignUpLink = "https://app.example/sign-up";

    public const string ActivateMsg = "Activate";
    public const string ShutdownMsg = "Shutdown";
    public const string RestartArg = "--restart";
    public const string MinimizedArg = "--minimized";
    public const string Platform = "WINDOWS";
    public const string TokenFileName = "data";
    public const string NetworksConfigFileName = "networksConfig.json";
    public const string WireguardAdapterDescription = "WireGuard Tunnel";
    public const string OpenVPNAdapterDescription = "TAP";
    public const string ProbeUrl = "http://{0}:9090/probe";
    public const long UnreachableGatewayRtt = 1000000;
    public const int VpnAdapterType = 53;
    public const int ProcessTerminationTimeout = 5000;
    public const int RestartTerminationTimeout = 15000;
    /// <summary>
    /// 4294967294 is uint.MaxValue minus one, so it needs long because it exceeds the int range.
    /// </summary>
    public const long MaxTimerPeriod = 4294967294;
    public const int ApiRequestTimeoutSeconds = 30;
    public const int ConfigChangeRefreshTimeoutSeconds = 15;
    public const int ConnectionTimeoutSeconds = 30;

    public static string AppDataLorriniaFolder { get; } =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Name);
    /// <summary>
    /// Static initializers run in declaration order, and these two read AppDataLorriniaFolder.
    /// Moving them above it would pass null to Path.Combine.
    /// </summary>
    public static string NetworksConfigFile { get; } = Path.Combine(AppDataLorriniaFolder, NetworksConfigFileName);
    public static string TokenFile { get; } = Path.Combine(AppDataLorriniaFolder, TokenFileName);
    /// <summary>
    /// Resolved against the application's base directory, not the current working directory.
    /// </summary>
    public static string OpenVpnFolder { get; } = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "OpenVPN");
}
