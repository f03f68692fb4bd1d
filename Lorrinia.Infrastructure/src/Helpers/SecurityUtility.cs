using System.Diagnostics;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Infrastructure.Utilities.WMI;

namespace Lorrinia.Infrastructure.Helpers;

/// <summary>
/// Reads the device's security state for the posture checks: Windows Security Center products,
/// the firewall, the Security Center service and BitLocker on the system drive.
/// </summary>
public static class SecurityUtility
{
    private const string SecurityCenter = @"root\SecurityCenter2";

    /// <summary>
    /// A security product registered with Windows Security Center.
    /// </summary>
    public record SecurityProduct(string Name, string? CompanyName, string PathToExe);

    public static IEnumerable<SecurityProduct> GetSecurityProducts(string className)
    {
        return (Wmi.Query(className, ["displayName", "pathToSignedProductExe"], SecurityCenter) ?? [])
            .Select(row =>
            {
                var path = Environment.ExpandEnvironmentVariables(row["pathToSignedProductExe"].Value?.ToString() ?? string.Empty);
                return new SecurityProduct(row["displayName"].Value?.ToString() ?? string.Empty, GetCompanyName(path), path);
            })
            .ToList();
    }

    public static bool IsVirusProtectionEnabled() => AnyProductEnabled("AntivirusProduct");

    /// <summary>
    /// A third-party firewall that is on, or Windows Firewall on for the private and public
    /// profiles.
    /// </summary>
    public static bool IsFirewallEnabled()
    {
        const string policy = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
        bool ProfileEnabled(string profile) =>
            RegistryUtility.GetRegistryValue(policy + profile, "EnableFirewall") is int enabled && enabled == 1;

        return AnyProductEnabled("FirewallProduct") || (ProfileEnabled("StandardProfile") && ProfileEnabled("PublicProfile"));
    }

    public static bool IsWscServiceRunning() =>
        Wmi.Query("Win32_Service", ["Name", "State"])?
            .Any(row => "wscsvc".Equals(row["Name"].Value?.ToString(), StringComparison.OrdinalIgnoreCase)
                && "Running".Equals(row["State"].Value?.ToString())) == true;

    /// <summary>
    /// BitLocker protection is on for the system drive.
    /// </summary>
    public static bool IsDiskEncryptionEnabled()
    {
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
        return Wmi.Query("Win32_EncryptableVolume", ["DriveLetter", "ProtectionStatus"], @"root\CIMV2\Security\MicrosoftVolumeEncryption")?
            .Any(row => string.Equals(row["DriveLetter"].Value?.ToString(), systemDrive, StringComparison.OrdinalIgnoreCase)
                && Convert.ToInt32(row["ProtectionStatus"].Value ?? 0) == 1) == true;
    }

    /// <summary>
    /// Security Center's productState carries the on/off state in bits 12-13 (1 = on).
    /// </summary>
    private static bool AnyProductEnabled(string className) =>
        Wmi.Query(className, ["productState"], SecurityCenter)?
            .Any(row => ((Convert.ToInt64(row["productState"].Value ?? 0) >> 12) & 0x3) == 1) == true;

    private static string? GetCompanyName(string path)
    {
        try
        {
            return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).CompanyName : null;
        }
        catch
        {
            return null;
        }
    }
}
