using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Enums;
using Lorrinia.Infrastructure.Extensions;

namespace Lorrinia.Infrastructure.Utilities.WMI;

/// <summary>
/// hardware manager. pulls the os and host data and serial from wmi instance that is resident on the endpoint
/// </summary>
public static class OperatingSystemDataUtility
{
    /// <summary>
    /// populates the os data, data that is collected from wmi about the endpoint that the app is installed on
    /// </summary>
    private static OsData _osData = default!;
    /// <summary>
    /// These stay null until Initialize has run and WMI has supplied the values; GetDomain returns
    /// whatever is stored at that point.
    /// </summary>
    private static string _domain = default!;
    private static string _name = default!;

    /// <summary>
    /// initializes the class, reading the operating system class of data and the basic configuration data
    /// </summary>
    public static void Initialize()
    {
        // get the os data

        CollectOsData();

        // get the computer system data

        CollectComputerData();

        // get the hostname, taking the longest one among several sources

        _osData.Hostname = ReadHostname();
    }

    /// <summary>
    /// gets the hostname (computer name) of the host os
    /// </summary>
    /// <returns></returns>
    public static string GetName() =>
        _osData.Hostname;

    /// <summary>
    /// gets the ad domain name of the host os
    /// </summary>
    /// <returns></returns>
    public static string GetDomain() =>
        _domain;

    /// <summary>
    /// gets osdata model of the host os
    /// </summary>
    /// <returns></returns>
    public static OsData GetOsData() =>
        _osData;

    /// <summary>
    /// collects data from the Win32_ComputerSystem class
    /// </summary>
    /// <exception cref="Exception"></exception>
    private static void CollectComputerData()
    {
        // ietrate and extract the name, which is long form hostname if ad domain

        var collection = Wmi.Query(className: "Win32_ComputerSystem", properties: ["Domain", "Name"]);

        // When WMI returns nothing, the domain and name are left as they were.
        if (collection?.FirstOrDefault() is not { } computerSystemClass)
            return;

        // get domain

        if (computerSystemClass["Domain"].Value != null)
        {
            _domain = (string)computerSystemClass["Domain"].Value;
        }

        // get name

        if (computerSystemClass["Name"].Value != null)
        {
            _name = (string)computerSystemClass["Name"].Value;
        }
    }

    /// <summary>
    /// collects osdata from wmi and assigns it to an osdata model
    /// </summary>
    private static void CollectOsData()
    {
        // A fresh OsData is created even if the WMI queries below return nothing, so GetOsData
        // never returns null once Initialize has run.
        _osData = new OsData();

        // get os version

        var collection = Wmi.Query(className: "Win32_OperatingSystem");

        if (collection?.FirstOrDefault() is not { } osClass)
            return;

        if (osClass["Version"].Value != null)
        {
            _osData.Version = (string)osClass["Version"].Value;
        }

        // get serial

        // get collection
        var response = Wmi.Query(className: "Win32_BaseBoard");

        // When no baseboard row exists, the serial reads as missing and the BIOS fallback below
        // is used.
        object serialValue = response?.FirstOrDefault()?["SerialNumber"].Value;

        // A literal "None" counts as no serial, so the code falls back to the BIOS query.
        if (serialValue is not null && (string)serialValue != "None")
        {
            // serial obfuscation
            _osData.SerialNumber = ((string)serialValue).SerialEncode();
            // The baseboard serial wins; BIOS is only consulted when it is missing.
            return;
        }

        // if we are here it means we was not able receive it from the motherboard
        // so query the bios instance.

        collection = Wmi.Query(className: "Win32_BIOS");
        if (collection?.FirstOrDefault() is not { } biosClass)
            return;

        // get serial

        serialValue = biosClass["SerialNumber"].Value;

        if (serialValue is not null && (string)serialValue != "None")
        {
            // serial obfuscation
            _osData.SerialNumber = ((string)serialValue).SerialEncode();
        }
    }

    #region hostname helpers

    /// <summary>
    /// returns the longest hostname among the wmi name, the registry, the ip properties,
    /// the hostname command and dns
    /// </summary>
    /// <returns></returns>
    private static string ReadHostname()
    {
        // A failure in any single source turns into an empty string, so it can never be the
        // longest candidate.
        string GetValue(Func<string> func)
        {
            try
            {
                return func();
            }
            catch
            {
                return string.Empty;
            }
        }

        // hostname that the system thinks dns-wise on the network it is connected to, endpoint name can be overwritten
        string hostname = Dns.GetHostName();

        // we call a windows native command for it to return the hostname from the os level
        string osHostname = GetValue(() =>
        {
            using var process = new System.Diagnostics.Process();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "hostname",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            process.Start();
            // The output is trimmed because the command ends with a line break, which would
            // otherwise add to the length.
            return process.StandardOutput.ReadToEnd().Trim();
        });

        // refetch hostname from a windows registry key
        string registryHostname = GetValue(() => RegistryUtility.GetRegistryValue(
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName",
            "ComputerName")?.ToString() ?? string.Empty);

        // query the networking level for the hostname or long form hostname
        string ipGlobalHostname = GetValue(() => IPGlobalProperties.GetIPGlobalProperties().HostName);

        // create a candidate group of our hostname candidates so we can merge them into one result
        string[] candidates = [_name, registryHostname, ipGlobalHostname, osHostname, hostname];

        // Ties go to the earliest candidate, because OrderByDescending keeps equal items in their
        // original order; for example, when "PC1" and "pc1.corp.local" compete, the 14-character
        // name wins. A null _name counts as length 0.
        return candidates.OrderByDescending(h => h?.Length ?? 0).First();
    }

    #endregion
}
