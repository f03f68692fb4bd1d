/*
 * Fetches VPN configuration text from the network repository, keyed by device serial number,
 * network, gateway and protocol, and writes it to the application's base directory. The WireGuard
 * path rewrites a default route into two half ranges and returns the config path with a parsed
 * local IP. The OpenVPN path deletes old .ovpn files, writes the new config under a random name,
 * and pairs it with a free loopback port. Both paths return null when no config arrives or it
 * can't be written.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Infrastructure.Utilities.WMI;
using VPNManager.Common;
using VPNManager.OpenVpn;

namespace Lorrinia.Services;

public class VpnConfigService : IVpnConfigService
{
    public async Task<(string? filename, string? localIpAddress)> PrepareWireGuardConfigAsync(SignInContext context, string networkId, string gatewayId, string filename)
    {
        var response = await PrepareConfigAsync(networkId, gatewayId, context, "wireguard");
        if (string.IsNullOrEmpty(response))
        {
            return (null, null);
        }

        var replacement = "0.0.0.0/1,128.0.0.0/1";
        response = Regex.Replace(response,
            @"(?<=AllowedIPs\s*=(?:[^,\r\n]*,)*\s*)0\.0\.0\.0/0",
            replacement);

        var configFileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorrinia.conf");
        // A config that can't be written is not dialled, so no earlier file is used in its place.
        try { await FileUtility.SafeWriteAsync(configFileName, response); }
        catch (Exception) { return (null, null); }
        return (configFileName, response.ParseIpAddress());
    }

    public async Task<OpenVpnConfig?> PrepareOpenVPNConfigAsync(SignInContext context, string networkId, string gatewayId, string filename)
    {
        // Save to the executable directory
        var directory = AppDomain.CurrentDomain.BaseDirectory;

        var response = await PrepareConfigAsync(networkId, gatewayId, context, "openvpn");
        if (string.IsNullOrEmpty(response))
        {
            return null;
        }

        try
        {
            // Each .ovpn file in the directory is deleted, and individual failures are ignored, so
            // that normally only the new config remains.
            foreach (var existing in Directory.EnumerateFiles(directory, "*.ovpn"))
            {
                try { File.Delete(existing); } catch { }
            }
        }
        catch { }

        // GetRandomFileName's dot is removed before ".ovpn" is added, leaving a single extension.
        var configFileName = System.IO.Path.Combine(directory,
            System.IO.Path.GetRandomFileName().Replace(".", string.Empty) + ".ovpn");
        try { await FileUtility.SafeWriteAsync(configFileName, response); }
        catch (Exception) { return null; }
        var config = new OpenVpnConfigFiles(configFileName);

        var availablePort = GetAvailablePort();
        // The endpoint is null when no loopback port could be reserved.
        var localEndpoint = availablePort.HasValue
            ? new IPEndPoint(IPAddress.Loopback, availablePort.Value)
            : null;

        return new OpenVpnConfig(config, localEndpoint);
    }

    private async Task<string?> PrepareConfigAsync(string networkId, string gatewayId, SignInContext context, string protocol)
    {
        var serialNumber = OperatingSystemDataUtility.GetOsData()?.SerialNumber;
        // A missing serial number throws instead of returning null, so callers see an exception
        // rather than an empty result.
        if (serialNumber is null)
            throw new ArgumentException("Serial number");

        var networkContext = new NetworkContext
        {
            SerialId = serialNumber,
            NetworkId = networkId,
            GatewayId = gatewayId
        };

        return await NetworkRepository.GetVpnConfigAsync(context, networkContext, protocol);
    }

    private static int? GetAvailablePort()
    {
        // Port 0 lets the OS choose a free loopback port. The listener is stopped in finally so
        // the port is released for the caller to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        catch
        {
            return null;
        }
        finally
        {
            listener.Stop();
        }
    }
}
