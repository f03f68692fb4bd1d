/*
 * Locates and prepares the Windows network adapters that the OpenVPN and WireGuard tunnels run on.
 * GetInterfaceLuid picks the adapter for a protocol by interface type and description, and for
 * WireGuard also by the connection name stored through SetWireguardAdapterTag. It then converts
 * that adapter's GUID into a LUID through iphlpapi. PrepareOvpnAdapter installs the TAP driver
 * when no matching adapter exists and then creates the dedicated adapter. DeleteTapAdapter and
 * both preparation steps launch tools from the OpenVPN folder through RunOvpnTool. The WireGuard
 * tag is static shared state, so it has to be set before a WireGuard lookup can match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using VPNManager.Common.Utils;

namespace VPNManager.Common.TapHelpers
{
    public static class AdapterController
    {
        /// <summary>
        /// Returns 0 on success; any other value is an error code, and the out LUID is then not
        /// used.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern int ConvertInterfaceGuidToLuid([In()] ref Guid InterfaceGuid, out long InterfaceLuid);

        public static readonly string TapAdapterName = "TAP-Windows Adapter V9";
        // The TAP adapter openvpn runs on (--dev-node); the app and the watchdog delete it by this name.
        public static readonly string OvpnAdapterName = "Lorrinia OpenVPN Adapter";
        public static readonly string WireguardAdapterName = "WireGuard Tunnel";
        /// <summary>
        /// Connection name (NetworkInterface.Name) that a WireGuard adapter must carry to be
        /// chosen; it is shared by every caller in the process.
        /// </summary>
        private static string WireguardAdapterTag;

        // IANA interface type "propVirtual" of the WireGuard adapter, not named in NetworkInterfaceType; the TAP adapter reports Ethernet
        private const NetworkInterfaceType PropVirtualInterfaceType = (NetworkInterfaceType)53;


        public static void SetWireguardAdapterTag(string tag) => WireguardAdapterTag = tag;

        /// <summary>
        /// Returns null when the protocol is neither of the two, when no adapter matches, when the
        /// Id is not a GUID, or when the conversion fails. For an unknown protocol the description
        /// is null, so nothing can match.
        /// </summary>
        public static long? GetInterfaceLuid(VpnProtocol protocol)
        {
            var adapterDescription = protocol switch
            {
                VpnProtocol.OpenVPN => TapAdapterName,
                VpnProtocol.WireGuard => WireguardAdapterName,
                _ => null
            };

            // Get the list of network interfaces
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(a => a.NetworkInterfaceType == (protocol == VpnProtocol.OpenVPN ? NetworkInterfaceType.Ethernet : PropVirtualInterfaceType))
                        .FirstOrDefault(a => a.Description == adapterDescription
                            && (protocol != VpnProtocol.WireGuard || a.Name == WireguardAdapterTag));

            if (adapter == null)
                return null;

            // Convert the NetworkInterface ID (GUID string) to a LUID
            if (Guid.TryParse(adapter.Id, out var guid))
            {
                var result = ConvertInterfaceGuidToLuid(ref guid, out var luid);
                if (result == 0)
                    return luid;
            }

            return null;
        }

        /// <summary>
        /// Runs only the missing steps, so calling it again after success does nothing. Either
        /// failing step ends in FailedToCreateTapException.
        /// </summary>
        internal static void PrepareOvpnAdapter(string ovpnFolderPath)
        {
            if (!isTapAdapterInstalled() && !CreateTapAdapter(ovpnFolderPath))
            {
                throw new FailedToCreateTapException();
            }
            // The dedicated adapter is recognised by its connection Name, not by its driver
            // description as in the check above.
            if (!NetworkInterface.GetAllNetworkInterfaces().Any(a => a.Name == OvpnAdapterName) && !RunOvpnTool(ovpnFolderPath, "tapctl.exe", $"create --name \"{OvpnAdapterName}\""))
            {
                throw new FailedToCreateTapException();
            }
        }

        // Removes the named TAP adapter with tapctl.exe from the OpenVPN folder; failures are ignored.
        public static void DeleteTapAdapter(string ovpnFolderPath, string adapterName)
        {
            try
            {
                RunOvpnTool(ovpnFolderPath, "tapctl.exe", $"delete \"{adapterName}\"");
            }
            catch { }
        }

        #region private_methods

        /// <summary>
        /// Any enumeration error counts as "not installed", which leads PrepareOvpnAdapter to
        /// attempt a driver install.
        /// </summary>
        private static bool isTapAdapterInstalled()
        {
            try
            {
                return Array.Find(NetworkInterface.GetAllNetworkInterfaces()
                    , (adapter) => (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet) && (adapter.Description == TapAdapterName)) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The .inf path is relative because the tool runs with ovpnFolderPath as its working
        /// directory. For example, build 22631 gives driver\Win11\OemVista.inf.
        /// </summary>
        private static bool CreateTapAdapter(string ovpnFolderPath) =>
            RunOvpnTool(ovpnFolderPath, "tapinstall.exe", $@"install driver\{GetWinVersion()}\OemVista.inf tap0901");

        // Runs a tool (tapinstall.exe, tapctl.exe) from the OpenVPN folder; true when it exits with 0.
        private static bool RunOvpnTool(string ovpnFolderPath, string toolName, string arguments)
        {
            // Only InvalidOperationException becomes false; any other exception reaches the
            // caller. DeleteTapAdapter swallows those, while PrepareOvpnAdapter lets them
            // propagate.
            try
            {
                NetworkUtil.Run(Path.Combine(ovpnFolderPath, toolName), arguments, ovpnFolderPath);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Build 22000 or higher selects "Win11"; every lower build, including pre-Windows 10
        /// systems, selects "Win10".
        /// </summary>
        public static string GetWinVersion()
        {
            if (Environment.OSVersion.Version.Build >= 22000)
                return "Win11";
            return "Win10";
        }
    }
}
