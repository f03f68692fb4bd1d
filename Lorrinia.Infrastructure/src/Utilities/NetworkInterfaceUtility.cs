/*
 * Finds Windows network adapters and their addresses. It locates the app's own VPN adapters by
 * type, name and description, and the interface Windows picks for outbound traffic via
 * GetBestInterface in iphlpapi.dll. It also finds the first up non-virtual interface with an IPv4
 * gateway, and that gateway's MAC from arp output. The OpenVPN adapter's address comes from WMI,
 * matched to the adapter by MAC. Most methods catch errors and return null or an empty string, so
 * callers must treat those as unknown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Lorrinia.Entities.Enums;
using Lorrinia.Infrastructure.Constants;

namespace Lorrinia.Infrastructure.Utilities
{
  public static class NetworkInterfaceUtility
  {
    // IANA ifType 53 (propVirtual)
    private const NetworkInterfaceType VirtualInterfaceType = (NetworkInterfaceType)ApplicationConstants.VpnAdapterType;

    /// <summary>
    /// Returns 0 on success and a Win32 error code otherwise; the destination address is passed as
    /// a 32-bit value.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface", CharSet = CharSet.Auto)]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    public static string? GetOvpnAdapterIpv4()
    {
      // Status is ignored, so the adapter is found even while it is down.
      var vpnIface = FindVpnAdapter(VpnProtocol.OpenVpn, true);
      if (vpnIface == null)
      {
        return null;
      }

      // PhysicalAddress.ToString gives bare hex digits, so WMI's colon-separated MAC has its
      // colons stripped below before comparing.
      var adapterMac = vpnIface.GetPhysicalAddress().ToString().ToLower();
      using var searcher = new ManagementObjectSearcher("SELECT MACAddress, IPAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE");
      foreach (ManagementObject obj in searcher.Get())
      {
        var mac = obj["MACAddress"] as string;
        if (mac?.Replace(":", "").ToLower() != adapterMac)
        {
          continue;
        }
        var ips = obj["IPAddress"] as string[];
        if (ips is { Length: > 0 })
        {
          // The first address containing a dot is taken as the IPv4 one; if the matching entry has
          // only IPv6 the result is null and no other entry is tried.
          return ips.FirstOrDefault(ip => ip.Contains('.'));
        }
      }

      return null;
    }

    public static (string InterfaceMacAddress, string InterfaceName) GetNetworkInterfaceProperties(NetworkInterface? networkInterface)
    {
      networkInterface = networkInterface ?? throw new InvalidOperationException("Failed to read current NetworkInterface info!");
      // Hex pairs are joined by hyphens, e.g. "00-1A-2B-3C-4D-5E"; a null interface throws instead
      // of returning.
      return (InterfaceMacAddress: string.Join("-", networkInterface.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))), InterfaceName: networkInterface.Name);
    }

    public static string? GetGatewayMacAddress(NetworkInterface? networkInterface)
    {
      if (networkInterface == null)
      {
        return null;
      }

      try
      {
        var props = networkInterface.GetIPProperties();
        // Only the first IPv4 gateway is used.
        var gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;

        if (gateway == null)
        {
          return null;
        }

        // No gateway gives null, while a failed arp lookup gives an empty string.
        return GetMacAddressFromArp(gateway.ToString());
      }
      catch (Exception)
      {
        return null;
      }
    }

    private static string GetMacAddressFromArp(string ipAddress)
    {
      try
      {
        using var process = new Process
        {
          StartInfo =
          {
            FileName = "arp",
            Arguments = $"-a {ipAddress}",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
          }
        };

        process.Start();
        // Output is read to the end before waiting, so a full pipe cannot keep the child from
        // exiting.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        var match = Regex.Match(output, @"([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})");
        // Separators are dropped and letters upper-cased, e.g. "aa-bb-cc-dd-ee-ff" becomes
        // "AABBCCDDEEFF", unlike the hyphenated form from GetNetworkInterfaceProperties.
        return match.Success ? Regex.Replace(match.Value, @"[-:\.]", "").ToUpperInvariant() : string.Empty;
      }
      catch
      {
        return string.Empty;
      }
    }

    public static NetworkInterface? GetCurrentNetworkInterface()
    {
      try
      {
        var destAddr = new IPAddress([0, 0, 0, 0]); // You can use any destination address here
        int result = GetBestInterface(BitConverter.ToUInt32(destAddr.GetAddressBytes(), 0), out uint interfaceIndex);

        // A nonzero result is thrown and caught by the empty catch below, which leads to the
        // fallback.
        if (result != 0)
        {
          throw new Win32Exception(result);
        }

        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
          var properties = networkInterface.GetIPProperties();
          if (properties == null)
          {
            continue;
          }

          // The index from GetBestInterface is compared against both the IPv4 and the IPv6 index.
          if (networkInterface.Supports(NetworkInterfaceComponent.IPv4))
          {
            var ipv4Props = properties.GetIPv4Properties();
            if (ipv4Props != null && ipv4Props.Index == interfaceIndex)
            {
              return networkInterface;
            }
          }

          if (networkInterface.Supports(NetworkInterfaceComponent.IPv6))
          {
            var ipv6Props = properties.GetIPv6Properties();
            if (ipv6Props != null && ipv6Props.Index == interfaceIndex)
            {
              return networkInterface;
            }
          }
        }
      }
      catch
      {
      }

      // Reached when no index matched or any step threw.
      return GetFallbackNetworkInterface();
    }

    /// <summary>
    /// Filters by status unless ignoreStatus is set, then by the interface type for the protocol,
    /// then by name and description. WireGuard needs an exact name and description, while OpenVPN
    /// needs a case-insensitive substring match in both. Any other protocol returns null.
    /// </summary>
    public static NetworkInterface? FindVpnAdapter(this VpnProtocol protocol, bool ignoreStatus = false)
    {
      return NetworkInterface.GetAllNetworkInterfaces()
          .Where(i => i.OperationalStatus == OperationalStatus.Up | ignoreStatus)
          // The WireGuard adapter is propVirtual; the TAP adapter reports Ethernet.
          .Where(i => i.NetworkInterfaceType == (protocol == VpnProtocol.OpenVpn ? NetworkInterfaceType.Ethernet : VirtualInterfaceType))
          .FirstOrDefault(i => protocol switch
          {
            VpnProtocol.WireGuard => i.Name == "Lorrinia" && i.Description == ApplicationConstants.WireguardAdapterDescription,
            VpnProtocol.OpenVpn => i.Name.Contains("Lorrinia", StringComparison.OrdinalIgnoreCase) && i.Description.Contains(ApplicationConstants.OpenVPNAdapterDescription, StringComparison.OrdinalIgnoreCase),
            _ => false

          });
    }

    /// <summary>
    /// A null interface gives false, since each null-conditional comparison is then false.
    /// </summary>
    public static bool IsEthernet(this NetworkInterface? networkInterface)
        => networkInterface?.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
           networkInterface?.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
           networkInterface?.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
           networkInterface?.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet;

    public static bool IsWiFi(this NetworkInterface? networkInterface)
       => networkInterface?.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;

    /// <summary>
    /// The first interface in enumeration order wins, not the one with the lowest metric. Only
    /// propVirtual adapters are skipped, so an Ethernet-typed adapter such as the TAP one can be
    /// returned.
    /// </summary>
    public static (int InterfaceIndex, string InterfaceGateway)? GetDefaultInterfaceProperties()
    {
      try
      {
        var interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(a => a.OperationalStatus == OperationalStatus.Up)
            .Where(a => a.NetworkInterfaceType != VirtualInterfaceType);

        foreach (var networkInterface in interfaces)
        {
          var props = networkInterface.GetIPProperties();

          var gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
          if (gateway == null)
          {
            continue;
          }

          var ipv4Props = props.GetIPv4Properties();
          if (ipv4Props == null)
          {
            continue;
          }

          return (ipv4Props.Index, gateway.Address.ToString());
        }
      }
      catch
      {
      }

      // Null when no interface qualifies or enumeration throws.
      return null;
    }

    private static NetworkInterface? GetFallbackNetworkInterface()
    {
      // Only loopback and down interfaces are excluded, so this can return a VPN or virtual
      // adapter.
      return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
    }

  }
}
