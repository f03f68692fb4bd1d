using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CredentialManagement;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Models;
using Lorrinia.Entities.Models.Network;

using Lorrinia.Infrastructure.Exceptions;
using Lorrinia.Infrastructure.Extensions;

namespace Lorrinia.Infrastructure.Utilities
{
    /// <summary>
    /// interacts with the native windows wlan api to read the connected wireless network
    /// and to listen for changes of the connected network
    /// </summary>
    public static class WirelessNetworkUtility
    {
        // internal store for wlan notification callbacks
        private static WlanNotificationCallback? notificationCallback;
        private static IntPtr hNotificationWlan = IntPtr.Zero;
        private static CancellationTokenSource? _cancellationTokenSource;
        private static readonly object _listenLock = new object();

        /// <summary>
        /// retry delay in milliseconds
        /// </summary>
        private const int RETRY_DELAY_MS = 2000;

        /// <summary>
        /// permission denied error code from wlan api
        /// </summary>
        private const int ACCESS_DENIED = 5;

        /// <summary>
        /// raised when the connected wireless network connects or disconnects
        /// </summary>
        public static event EventHandler? ConnectedNetworkChanged;

        /// <summary>
        /// starts the services that listen for change of network and update the computer data
        /// </summary>
        public static void StartListening()
        {
            // Stopping first cancels a previous retry loop and closes a registered handle, so
            // StartListening can be called again without a second live registration.
            StopListening();
            _cancellationTokenSource = new CancellationTokenSource();
            // The retry task is discarded rather than awaited, so StartListening returns at once
            // and errors stay inside the loop's own catch.
            _ = StartListeningWithRetryAsync(_cancellationTokenSource.Token);
        }

        /// <summary>
        /// stops the services
        /// </summary>
        public static void StopListening()
        {
            // Cancelling ends a retry loop that is still waiting in Task.Delay. Under the lock the
            // loop either stored its handle already, and it is closed here, or it sees the
            // cancellation when it comes to store it and closes the handle itself.
            lock (_listenLock)
            {
                _cancellationTokenSource?.SafeCancel();

                if (hNotificationWlan != IntPtr.Zero)
                {
                    // Closing the client handle also ends the notification registration made on it, so
                    // no further ConnectedNetworkChanged events follow.
                    WlanCloseHandle(hNotificationWlan, IntPtr.Zero);
                    hNotificationWlan = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// gets the ssid and security state of the connected wireless network
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static WifiNetworkInfo GetConnectedNetworkInfo(bool accessRequested = false)
        {
            // All three native resources start at zero so the finally block can tell which of them
            // were actually obtained and free only those.
            IntPtr hClientHandle = IntPtr.Zero;
            IntPtr pInterfaceList = IntPtr.Zero;
            IntPtr pAvailableNetworkList = IntPtr.Zero;

            try
            {
                // Open WLAN handle
                var result = WlanOpenHandle(WLAN_API_VERSION_2_0, IntPtr.Zero, out _, out hClientHandle);

                switch (result)
                {
                    // Access denied is turned into its own exception type so the catch below can
                    // grant access and retry, while every other error code stays fatal.
                    case ACCESS_DENIED:
                        throw new AccessDeniedException();
                    case 0:
                        break; // success
                    default:
                        throw new Exception($"WlanOpenHandle failed with error code: {result}");
                }

                // Enumerate interfaces
                result = WlanEnumInterfaces(hClientHandle, IntPtr.Zero, out pInterfaceList);

                switch (result)
                {
                    case ACCESS_DENIED:
                        throw new AccessDeniedException();
                    case 0:
                        break; // success
                    default:
                        throw new Exception($"WlanEnumInterfaces failed with error code: {result}");
                }

                // The native list is copied into managed structs here; pInterfaceList itself stays
                // alive until the finally block frees it.
                var interfaceList = new WLAN_INTERFACE_INFO_LIST(pInterfaceList);

                // loop through wlan interfaces
                foreach (var interfaceInfo in interfaceList.InterfaceInfo)
                {
                    // A copy is taken because WlanGetAvailableNetworkList needs the GUID by ref.
                    var interfaceGuid = interfaceInfo.InterfaceGuid;

                    // skip and interfaces with no GUID (e.g. Intel Converged Security Management Engine)
                    if (interfaceGuid == Guid.Empty)
                        continue;

                    // The two flags ask for ad hoc and manually hidden profiles as well, so a
                    // connected network from either group still shows up in the list.
                    result = WlanGetAvailableNetworkList(
                        hClientHandle,
                        ref interfaceGuid,
                        WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_ADHOC_PROFILES | WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_MANUAL_HIDDEN_PROFILES,
                        IntPtr.Zero,
                        out pAvailableNetworkList
                    );

                    switch (result)
                    {
                        case ACCESS_DENIED:
                            throw new AccessDeniedException();
                        case 0: // success
                            {
                                var availableNetworks = new WLAN_AVAILABLE_NETWORK_LIST(pAvailableNetworkList);

                                foreach (var network in availableNetworks.Network)
                                {
                                    // Only the network carrying the connected flag is reported;
                                    // the first connected entry found on any interface wins.
                                    if ((network.dwFlags & WLAN_AVAILABLE_NETWORK_CONNECTED) is not 0)
                                    {
                                        string ssid = network.dot11Ssid.ToString();
                                        bool securityEnabled = IsSecuredCipher(
                                            network.bSecurityEnabled,
                                            network.dot11DefaultCipherAlgorithm);

                                        // Returning here leaves pAvailableNetworkList set, and the
                                        // finally block frees it.
                                        return new WifiNetworkInfo {
                                            SSID = ssid,
                                            IsSecured = securityEnabled
                                        };
                                    }
                                }

                                // The list is freed and zeroed before the next interface
                                // overwrites the pointer, so the finally block never frees the
                                // same block twice.
                                WlanFreeMemory(pAvailableNetworkList);
                                pAvailableNetworkList = IntPtr.Zero;

                                break;
                            }

                        default:
                            throw new Exception($"WlanGetAvailableNetworkList failed with error code: {result}");
                    }
                }

                // No interface has a connected network, so the result is null even though the
                // return type is not marked nullable.
                return null;
            }
            catch(AccessDeniedException) when (!accessRequested)
            {
                // After access is granted the whole query runs again, once; a second denial
                // reaches the caller.
                RegistryUtility.AllowWifiAccess();

                return GetConnectedNetworkInfo(accessRequested: true);
            }
            finally
            {
                if (pAvailableNetworkList != IntPtr.Zero) WlanFreeMemory(pAvailableNetworkList);
                if (pInterfaceList != IntPtr.Zero) WlanFreeMemory(pInterfaceList);
                // Freeing runs in reverse order of acquisition, and the handle is closed last.
                if (hClientHandle != IntPtr.Zero) WlanCloseHandle(hClientHandle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// whether the network has security enabled with a cipher that is not none or wep
        /// </summary>
        /// <param name="securityEnabled"></param>
        /// <param name="cipher"></param>
        /// <returns></returns>
        private static bool IsSecuredCipher(bool securityEnabled, DOT11_CIPHER_ALGORITHM cipher)
        {
            // A network without security enabled is reported as unsecured whatever cipher it
            // lists.
            if (!securityEnabled) return false;

            // WEP variants and no cipher count as weak; every other value, including the group and
            // IHV ranges, counts as secured.
            return cipher switch
            {
                DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_NONE => false,
                DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP40 => false,
                DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP104 => false,
                DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP => false,
                _ => true
            };
        }

        /// <summary>
        /// starts the wlan notification service while if it fails will retry the until it succeeds
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private static async Task StartListeningWithRetryAsync(CancellationToken cancellationToken)
        {
            // Each pass tries to open a handle and register for notifications; failures wait
            // RETRY_DELAY_MS and try again until registration succeeds or the token is cancelled.
            while (!cancellationToken.IsCancellationRequested)
            {
                // The handle stays local until registration succeeds, which is why every failure
                // path below closes it and sets it back to zero.
                var handle = IntPtr.Zero;
                try
                {
                    var ret = WlanOpenHandle(WLAN_API_VERSION_2_0, IntPtr.Zero, out _, out handle);

                    if (ret is not 0)
                    {
                        await Task.Delay(RETRY_DELAY_MS, cancellationToken);
                        continue; // retry
                    }

                    // The delegate is kept in a static field so the garbage collector does not
                    // collect it while native code still holds a pointer to it.
                    notificationCallback = WlanNotificationHandler;

                    ret = WlanRegisterNotification(
                        handle,
                        WLAN_NOTIFICATION_SOURCE_ACM,
                        false,
                        notificationCallback,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        out _
                    );

                    if (ret is not 0)
                    {
                        // cleanup partial handle
                        if (handle != IntPtr.Zero)
                        {
                            WlanCloseHandle(handle, IntPtr.Zero);
                            handle = IntPtr.Zero;
                        }

                        // A cancelled token makes Task.Delay throw; the catch below then cleans up
                        // and delays again, which throws out of the method and ends the task.
                        await Task.Delay(RETRY_DELAY_MS, cancellationToken);
                        continue; // retry
                    }

                    // Registration succeeded, so the loop ends with the handle left open until
                    // StopListening closes it; after a StopListening that ran meanwhile it is
                    // closed here.
                    lock (_listenLock)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            WlanCloseHandle(handle, IntPtr.Zero);
                        else
                            hNotificationWlan = handle;
                    }
                    break;
                }
                catch (Exception)
                {
                    // cleanup partial handle
                    if (handle != IntPtr.Zero)
                    {
                        WlanCloseHandle(handle, IntPtr.Zero);
                    }

                    // This delay sits outside the try block, so on cancellation its exception ends
                    // the task rather than being caught again.
                    await Task.Delay(RETRY_DELAY_MS, cancellationToken);
                }
            }
        }

        /// <summary>
        /// handles acm notifications and raises ConnectedNetworkChanged on connect or disconnect
        /// </summary>
        private static void WlanNotificationHandler(ref WLAN_NOTIFICATION_DATA notificationData, IntPtr context)
        {
            // Only ACM notifications are handled here, matching the source that was registered
            // for.
            if (notificationData.NotificationSource is WLAN_NOTIFICATION_SOURCE_ACM)
            {
                var notificationAcm = (WLAN_NOTIFICATION_ACM)notificationData.NotificationCode;

                // Connect and disconnect are the only codes that raise the event; connection
                // attempts, scans and profile changes are ignored.
                if (notificationAcm is WLAN_NOTIFICATION_ACM.wlan_notification_acm_connection_complete || notificationAcm is WLAN_NOTIFICATION_ACM.wlan_notification_acm_disconnected)
                {
                    // The sender is null because the event is static; handlers run on the WLAN
                    // API's callback thread.
                    ConnectedNetworkChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Only the constructor below is used to fill this struct; the array field is built by hand
        /// and is never marshalled directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WLAN_INTERFACE_INFO_LIST
        {
            public int dwNumberOfItems;
            public int dwIndex;
            public WLAN_INTERFACE_INFO[] InterfaceInfo;

            public WLAN_INTERFACE_INFO_LIST(IntPtr pList)
            {
                // The native layout is two 32-bit counts followed by the array of entries, so the
                // first entry starts at offset 8.
                dwNumberOfItems = Marshal.ReadInt32(pList, ofs: 0);
                dwIndex = Marshal.ReadInt32(pList, ofs: 4);

                // this array size should be number of items
                InterfaceInfo = new WLAN_INTERFACE_INFO[dwNumberOfItems];

                // the first element of the array is at offset 8,
                // after the 2 integers that precede it
                var offset = 8;

                // the size of each element
                int elementSize = Marshal.SizeOf(typeof(WLAN_INTERFACE_INFO));

                // For example, with an element size of 532, the third entry (i = 2) is read from 8
                // + 2 * 532 = 1072 bytes past pList.
                for (var i = 0; i < dwNumberOfItems; i++)
                {
                    // each element sits at the array start plus its index times the element size
                    InterfaceInfo[i] = Marshal.PtrToStructure<WLAN_INTERFACE_INFO>(IntPtr.Add(pointer: pList, offset: offset + (i * elementSize)));
                }
            }
        }

        public struct WLAN_AVAILABLE_NETWORK_LIST
        {
            public uint dwNumberOfItems;
            public uint dwIndex;
            public WLAN_AVAILABLE_NETWORK[] Network;

            public WLAN_AVAILABLE_NETWORK_LIST(IntPtr ppAvailableNetworkList)
            {
                // This uses the same layout as the interface list: a count, an index, and then the
                // entries from offset 8.
                dwNumberOfItems = (uint)Marshal.ReadInt32(ppAvailableNetworkList);
                dwIndex = (uint)Marshal.ReadInt32(ppAvailableNetworkList, 4);

                Network = new WLAN_AVAILABLE_NETWORK[dwNumberOfItems];

                for (int i = 0; i < dwNumberOfItems; i++)
                {
                    // Each entry sits at the list start plus 8 plus its index times the marshalled
                    // size of WLAN_AVAILABLE_NETWORK.
                    IntPtr ppNetwork = new IntPtr(ppAvailableNetworkList.ToInt64() + 8 + Marshal.SizeOf(typeof(WLAN_AVAILABLE_NETWORK)) * i);
                    Network[i] = (WLAN_AVAILABLE_NETWORK)Marshal.PtrToStructure(ppNetwork, typeof(WLAN_AVAILABLE_NETWORK));
                }
            }
        }

        public enum DOT11_AUTH_ALGORITHM
        {
            DOT11_AUTH_ALGO_80211_OPEN = 1,
            DOT11_AUTH_ALGO_80211_SHARED_KEY = 2,
            DOT11_AUTH_ALGO_WPA = 3,
            DOT11_AUTH_ALGO_WPA_PSK = 4,
            DOT11_AUTH_ALGO_WPA_NONE = 5,
            DOT11_AUTH_ALGO_RSNA = 6,
            DOT11_AUTH_ALGO_RSNA_PSK = 7,
            /// <summary>
            /// The IHV values mark the range reserved for vendor-specific algorithms, from
            /// int.MinValue to -1.
            /// </summary>
            DOT11_AUTH_ALGO_IHV_START = -2147483648,
            DOT11_AUTH_ALGO_IHV_END = -1,
        }

        public enum DOT11_BSS_TYPE
        {
            dot11_BSS_type_infrastructure = 1,
            dot11_BSS_type_independent,
            dot11_BSS_type_any,
        }

        public enum DOT11_CIPHER_ALGORITHM
        {
            DOT11_CIPHER_ALGO_NONE = 0,
            DOT11_CIPHER_ALGO_WEP40 = 1,
            DOT11_CIPHER_ALGO_TKIP = 2,
            DOT11_CIPHER_ALGO_CCMP = 4,
            DOT11_CIPHER_ALGO_WEP104 = 5,
            DOT11_CIPHER_ALGO_BIP = 6,
            DOT11_CIPHER_ALGO_GCMP = 8,
            /// <summary>
            /// The two USE_GROUP names share the value 256, so a switch over this enum can only
            /// list one of them.
            /// </summary>
            DOT11_CIPHER_ALGO_WPA_USE_GROUP = 0x100, // 256
            DOT11_CIPHER_ALGO_RSN_USE_GROUP = 0x100, // 256
            DOT11_CIPHER_ALGO_WEP = 0x101, // 257
            DOT11_CIPHER_ALGO_IHV_START = -2147483648,
            DOT11_CIPHER_ALGO_IHV_END = -1,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DOT11_SSID
        {
            /// <summary>
            /// Only the first uSSIDLength bytes of the 32-byte buffer hold the SSID; the rest is
            /// padding.
            /// </summary>
            public uint uSSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOT11_SSID_MAX_LENGTH)]
            public byte[] ucSSID; // the ssid bytes

            /// <summary>
            /// utf8 encoding that throws on invalid bytes, used to convert the raw ssid bytes to a string
            /// </summary>
            private static Lazy<Encoding> _encoding = new(() => Encoding.GetEncoding("utf-8",
                EncoderFallback.ReplacementFallback, DecoderFallback.ExceptionFallback));

            /// <summary>
            /// The buffer is trimmed to the reported length; this returns null only when the array
            /// was never filled.
            /// </summary>
            public byte[]? ToBytes()
            {
                if (ucSSID is not null)
                    return ucSSID.Take((int)uSSIDLength).ToArray();

                return null;
            }

            /// <summary>
            /// Bytes that are not valid UTF-8 make the decoder throw, and such SSIDs come back as
            /// null instead of text with replacement characters.
            /// </summary>
            public override string ToString()
            {
                if (ucSSID is not null)
                {
                    try
                    {
                        return _encoding.Value.GetString(bytes: ToBytes()!);
                    }
                    catch (DecoderFallbackException)
                    {

                    }
                }

                // Callers get null here, even though the declared return type says otherwise.
                return null!;
            }
        }

        /// <summary>
        /// describes the phy types that available networks support
        /// </summary>
        public enum DOT11_PHY_TYPE
        {
            /// <summary>
            /// Unknown and any share the value 0, so they cannot be told apart.
            /// </summary>
            dot11_phy_type_unknown = 0,
            dot11_phy_type_any = 0,
            dot11_phy_type_fhss = 1,
            dot11_phy_type_dsss = 2,
            dot11_phy_type_irbaseband = 3,
            dot11_phy_type_ofdm = 4,
            dot11_phy_type_hrdsss = 5,
            dot11_phy_type_erp = 6,
            dot11_phy_type_ht = 7,
            dot11_phy_type_vht = 8,
            dot11_phy_type_dmg = 9,
            dot11_phy_type_IHV_start = -2147483648,
            dot11_phy_type_IHV_end = -1,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WLAN_AVAILABLE_NETWORK
        {
            /// <summary>
            /// name of the profile
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
            public string strProfileName;

            /// <summary>
            /// ssid of the network
            /// </summary>
            public DOT11_SSID dot11Ssid;

            /// <summary>
            /// the bss type, ethier infrastructure which is in the network hosts this or indepdnendat which signals as a peer
            /// </summary>
            public DOT11_BSS_TYPE dot11BssType;

            /// <summary>
            /// number of access points with hte same ssid
            /// </summary>
            public uint uNumberOfBssids;

            /// <summary>
            /// whether the network is connectable
            /// </summary>
            public bool bNetworkConnectable;

            /// <summary>
            /// reason code why the network is not connectable
            /// </summary>
            public int wlanNotConnectableReason;

            /// <summary>
            /// number of phy types supported by the network
            /// </summary>
            public uint uNumberOfPhyTypes;

            /// <summary>
            /// the phy types, up to 8
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WLAN_MAX_PHY_TYPE_NUMBER)]
            public DOT11_PHY_TYPE[] dot11PhyTypes;

            /// <summary>
            /// if set true then there are more phy types than fit in dot11PhyTypes
            /// </summary>
            public bool bMorePhyTypes;

            /// <summary>
            /// signal quality, 0 to 100
            /// </summary>
            public uint wlanSignalQuality;

            /// <summary>
            /// if true then requires a password to connect to
            /// </summary>
            public bool bSecurityEnabled;

            /// <summary>
            /// ieee 802.11 authentication algo like wpa2 psk
            /// </summary>
            public DOT11_AUTH_ALGORITHM dot11DefaultAuthAlgorithm;

            /// <summary>
            /// the default ciper algo like ccmp
            /// </summary>

            public DOT11_CIPHER_ALGORITHM dot11DefaultCipherAlgorithm;

            /// <summary>
            /// 0x01 if the network is connected / in use
            /// 0x02 if a profile exists for the network whether its connect or not
            /// 0x04 if profile is the current one for the user session
            /// 0x08 if  the network supports Interworking / hotspot 2.0
            /// </summary>
            public int dwFlags;

            /// <summary>
            /// The field order must match the native struct exactly, because its marshalled size
            /// sets the step between list entries.
            /// </summary>
            public int dwReserved;
        };

        public enum WLAN_CONNECTION_MODE
        {
            wlan_connection_mode_profile = 0,
            wlan_connection_mode_temporary_profile,
            wlan_connection_mode_discovery_secure,
            wlan_connection_mode_discovery_unsecure,
            wlan_connection_mode_auto,
            wlan_connection_mode_invalid
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WLAN_CONNECTION_PARAMETERS
        {
            public WLAN_CONNECTION_MODE wlanConnectionMode;
            public string strProfile;
            public IntPtr pDot11Ssid;
            public IntPtr pDesiredBssidList;
            public DOT11_BSS_TYPE dot11BssType;
            public int dwFlags;
        }

        /// <summary>
        /// The strings are Unicode, so the 256-character description takes 512 bytes in the native
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_INTERFACE_INFO
        {
            /// <summary>
            /// The GUID comes first; the description and state follow it in the order the native
            /// struct uses.
            /// </summary>
            public Guid InterfaceGuid; // WLAN_INTERFACE_INFO::InterfaceGuid
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
            public string strInterfaceDescription;
            public WLAN_INTERFACE_STATE isState;
        }

        public enum WLAN_INTERFACE_STATE
        {
            wlan_interface_state_not_ready = 0,
            wlan_interface_state_connected = 1,
            wlan_interface_state_ad_hoc_network_formed = 2,
            wlan_interface_state_disconnecting = 3,
            wlan_interface_state_disconnected = 4,
            wlan_interface_state_associating = 5,
            wlan_interface_state_discovering = 6,
            wlan_interface_state_authenticating = 7
        }

        public enum WLAN_NOTIFICATION_ACM
        {
            wlan_notification_acm_start = 0,
            wlan_notification_acm_autoconf_enabled,
            wlan_notification_acm_autoconf_disabled,
            wlan_notification_acm_background_scan_enabled,
            wlan_notification_acm_background_scan_disabled,
            wlan_notification_acm_bss_type_change,
            wlan_notification_acm_power_setting_change,
            wlan_notification_acm_scan_complete,
            wlan_notification_acm_scan_fail,
            wlan_notification_acm_connection_start,
            wlan_notification_acm_connection_complete,
            wlan_notification_acm_connection_attempt_fail,
            wlan_notification_acm_filter_list_change,
            wlan_notification_acm_interface_arrival,
            wlan_notification_acm_interface_removal,
            wlan_notification_acm_profile_change,
            wlan_notification_acm_profile_name_change,
            wlan_notification_acm_profiles_exhausted,
            wlan_notification_acm_network_not_available,
            wlan_notification_acm_network_available,
            wlan_notification_acm_disconnecting,
            wlan_notification_acm_disconnected,
            wlan_notification_acm_adhoc_network_state_change,
            wlan_notification_acm_profile_unblocked,
            wlan_notification_acm_screen_power_change,
            wlan_notification_acm_profile_blocked,
            wlan_notification_acm_scan_list_refresh,
            wlan_notification_acm_operational_state_change,
            wlan_notification_acm_end
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WLAN_NOTIFICATION_DATA
        {
            /// <summary>
            /// Sequential layout must match the native notification struct, because the callback
            /// receives it by reference.
            /// </summary>
            public int NotificationSource;
            public int NotificationCode;
            public Guid InterfaceGuid; // wlan_notification_data::InterfaceGuid
            public int dwDataSize;
            public IntPtr pData;
        }

        public const int WLAN_MAX_NAME_LENGTH = 256;
        public const int WLAN_API_VERSION_1_0 = 0x00000001;
        public const int WLAN_API_VERSION_2_0 = 0x00000002;
        public const int WLAN_NOTIFICATION_SOURCE_NONE = 0X00000000;
        public const int WLAN_NOTIFICATION_SOURCE_ALL = 0x0000FFFF;
        public const int WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_ADHOC_PROFILES = 0x00000001;
        public const int WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_MANUAL_HIDDEN_PROFILES = 0x00000002;
        public const int DOT11_SSID_MAX_LENGTH = 32;
        public const int WLAN_MAX_PHY_TYPE_NUMBER = 8;
        public const int WLAN_AVAILABLE_NETWORK_CONNECTED = 0x00000001;
        public const int WLAN_AVAILABLE_NETWORK_HAS_PROFILE = 0x00000002;
        public const int WLAN_AVAILABLE_NETWORK_CONSOLE_USER_PROFILE = 0x00000004;
        public const int WLAN_AVAILABLE_NETWORK_INTERWORKING_SUPPORTED = 0x00000008;
        public const int WLAN_AVAILABLE_NETWORK_HOTSPOT2_ENABLED = 0x00000010;
        public const int WLAN_AVAILABLE_NETWORK_ANQP_SUPPORTED = 0x00000020;
        public const int WLAN_AVAILABLE_NETWORK_HOTSPOT2_DOMAIN = 0x00000040;
        public const int WLAN_AVAILABLE_NETWORK_HOTSPOT2_ROAMING = 0x00000080;
        public const int WLAN_AVAILABLE_NETWORK_AUTO_CONNECT_FAILED = 0x00000100;
        /// <summary>
        /// This is the ACM source value; it is used both when registering and to filter incoming
        /// notifications in the handler.
        /// </summary>
        public const int WLAN_NOTIFICATION_SOURCE_ACM = 0x8;

        /// <summary>
        /// The signature must match the native callback the WLAN API calls; any instance passed to
        /// it must stay referenced for as long as it is registered.
        /// </summary>
        public delegate void WlanNotificationCallback(ref WLAN_NOTIFICATION_DATA pData, IntPtr pVoid);

        #region zero trust man

        /// <summary>
        /// Every import returns a Win32 error code, where zero means success, rather than setting
        /// the last error.
        /// </summary>
        [DllImport("Wlanapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, [MarshalAs(UnmanagedType.SysUInt)] out IntPtr ppInterfaceList);

        /// <summary>
        /// The value 2 passed as dwClientVersion by the callers matches WLAN_API_VERSION_2_0.
        /// </summary>
        [DllImport("Wlanapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WlanOpenHandle(int dwClientVersion, IntPtr pReserved, out int pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("Wlanapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        [DllImport("Wlanapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void WlanFreeMemory(IntPtr pMemory);

        [DllImport("Wlanapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WlanRegisterNotification(IntPtr hClientHandle, int dwNotifSource, bool bIgnoreDuplicate, WlanNotificationCallback funcCallback, IntPtr pCallbackContext, IntPtr pReserved, out int pdwPrevNotifSource);

        [DllImport("Wlanapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WlanScan(IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr pReserved);

        [DllImport("Wlanapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WlanGetAvailableNetworkList(IntPtr hClientHandle, ref Guid pInterfaceGuid, int dwFlags, IntPtr pReserved, out IntPtr ppAvailableNetworkList);

        [DllImport("Wlanapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WlanGetProfile(IntPtr hClientHandle, ref Guid pInterfaceGuid, string strProfileName, IntPtr pReserved, out string pstrProfileXml, out int pdwFlags, out int pdwGrantedAccess);

        [DllImport("Wlanapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WlanConnect(IntPtr hClientHandle, ref Guid pInterfaceGuid, ref WLAN_CONNECTION_PARAMETERS pConnectionParameters, IntPtr pReserved);

        #endregion
    }
}
