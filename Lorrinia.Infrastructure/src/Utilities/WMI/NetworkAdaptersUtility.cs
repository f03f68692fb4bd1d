using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

using Lorrinia.Entities.Models.Network;
using Lorrinia.Infrastructure.Extensions;

namespace Lorrinia.Infrastructure.Utilities.WMI;

/// <summary>
/// utilities for querying network adapters and their dns search settings via wmi, providing
/// internal operations for handling adapter information and configurations.
/// </summary>
public static class NetworkAdaptersUtility
{
    /// <summary>
    /// queries the win32_networkadapter management class to retrieve a list of network adapters and their connection info.
    /// </summary>
    /// <returns>a task that resolves to a List of NetworkAdapterInfo</returns>
    public static async Task<List<NetworkAdapterInfo>> GetNetworkAdaptersAsync()
    {
        List<NetworkAdapterInfo> list = [];

        // One entry is added per adapter WMI returns, with no filtering; an empty list means the
        // query itself gave nothing back.
        var collection = Wmi.Query(className: "Win32_NetworkAdapter", properties: ["Name", "NetConnectionID", "NetConnectionStatus"]);
        if (collection is null) return list;

        foreach (var wmiClass in collection)
        {
            NetworkAdapterInfo anInfo = new() {
                Name = wmiClass["Name"].Value?.ToString() ?? string.Empty,
                NetConnectionID = wmiClass["NetConnectionID"].Value?.ToString() ?? string.Empty,
                NetConnectionStatus = (Entities.Enums.NetConnectionStatus)Convert.ToInt32(wmiClass["NetConnectionStatus"].Value ?? 0)
            };

            list.Add(anInfo);
        }

        return list;
    }

    /// <summary>
    /// gets the dns search domain suffixes configured for a specific network adapter by querying its configuration settings.
    /// </summary>
    /// <param name="adapter">network interface instance</param>
    /// <returns>a list of domain suffixes as strings</returns>
    public static List<string> GetDnsSearchListForAdapter(NetworkInterface adapter)
    {
        List<string> list = [];

        // NetworkInterface.Id is matched against SettingID below, ignoring case, to find this
        // adapter's configuration.
        string adapterId = adapter.Id;

        var collection = Wmi.Query(className: "Win32_NetworkAdapterConfiguration", properties: ["SettingID", "DNSDomainSuffixSearchOrder"]);

        if (collection is null)
            return list;

        foreach (var wmiClass in collection)
        {
            string? settingID = wmiClass["SettingID"].Value?.ToString();

            if (settingID is not null && string.Equals(settingID, adapterId, StringComparison.OrdinalIgnoreCase))
            {
                // When the matching adapter has no suffix list, the search stops and returns an
                // empty list.
                if (wmiClass["DNSDomainSuffixSearchOrder"].Value is not string[] suffixes)
                    break;

                list.AddRange(suffixes);
                // Only the first matching configuration is used.
                break;
            }
        }

        return list;
    }
}
