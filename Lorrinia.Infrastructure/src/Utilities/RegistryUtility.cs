using System;
using Lorrinia.Infrastructure.Exceptions;
using Windows.Devices.WiFi;
using Microsoft.Win32;
using Lorrinia.Infrastructure.Constants;

namespace Lorrinia.Infrastructure.Utilities;

public static class RegistryUtility
{
    //
    // Summary:
    //     Sets the scheme in the registry.
    //
    // Parameters:
    //   exePath:
    //     The path to the executable file.
    public static void Scheme(string exePath)
    {
        // Protocol key name under HKEY_CLASSES_ROOT; links of the form Lorrinia:... launch the
        // executable below.
        string scheme = "Lorrinia";
        using RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey(scheme, writable: true) ?? Registry.ClassesRoot.CreateSubKey(scheme);
        if (registryKey != null)
        {
            registryKey.SetValue("", $"URL:{scheme} Protocol");
            // An empty "URL Protocol" value is what marks this class key as a URL scheme; without
            // it the shell does not route links here.
            registryKey.SetValue("URL Protocol", "");
            using (RegistryKey iconKey = registryKey.CreateSubKey("DefaultIcon"))
            {
                // The ",1" suffix picks icon index 1 from the executable's resources.
                iconKey.SetValue("", exePath + ",1");
            }

            using RegistryKey commandKey = registryKey.CreateSubKey("shell\\open\\command");
            // The quoted "%1" passes the full clicked link as the first argument, intact even when
            // it contains spaces.
            commandKey.SetValue("", $"\"{exePath}\" \"%1\"");
        }
    }

    //
    // Summary:
    //     Sets the ConsentStore access to "Allow" for WLAN in the registry for both local
    //     machine and current user.
    public static void AllowWifiAccess()
    {
        // The LocalMachine write needs administrator rights and throws without them, so the
        // CurrentUser writes after it are never reached.
        WriteRegistryValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\location", "Value", "Allow", RegistryHive.LocalMachine);
        WriteRegistryValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\location", "Value", "Allow", RegistryHive.CurrentUser);
        WriteRegistryValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\location\\NonPackaged", "Value", "Allow", RegistryHive.CurrentUser);
        try
        {
            // The request is waited for before its result is read, so a pending request is not
            // mistaken for a failure.
            if (WiFiAdapter.RequestAccessAsync().AsTask().GetAwaiter().GetResult() != WiFiAccessStatus.Allowed)
            {
                throw new AccessDeniedException();
            }
        }
        catch (AccessDeniedException)
        {
            // Only a definite denial propagates; any other failure of the access request is
            // ignored.
            throw;
        }
        catch
        {}
    }

    //
    // Summary:
    //     Get registry value by key name and value name.
    //
    // Returns:
    //     A value of type System.Object that represents the value of the registry key,
    //     or null if the subkey or value does not exist.
    public static object GetRegistryValue(string key, string valueName)
    {
        // Split into at most two parts, hive name and remainder, e.g.
        // "HKEY_CURRENT_USER\SOFTWARE\Lorrinia" gives "HKEY_CURRENT_USER" and "SOFTWARE\Lorrinia".
        string[] parts = key.Split('\\', 2);
        RegistryKey hiveKey = ParseRegistryHive(parts[0]);
        string subkey = parts.Length > 1 ? parts[1] : string.Empty;
        using RegistryKey registryKey = hiveKey?.OpenSubKey(subkey);
        if (valueName == null)
        {
            // A null value name reads the key's default (unnamed) value, while the key is still
            // open.
            return registryKey?.GetValue(null);
        }

        return registryKey?.GetValue(valueName);
    }

    // Check whether a registry value exists at <c>path</c>. Format is
    // <c>HIVE\sub\key\ValueName</c>; the trailing segment is the value name and the
    // rest is the key. <c>expectedData</c>, when non-empty, must match the value
    // exactly (case-insensitive).
    public static bool CheckRegistryValue(string path, string expectedData)
    {
        return CheckRegistryValue(path, expectedData, out _);
    }

    // detail explains the outcome: the mismatch, or what was found.
    public static bool CheckRegistryValue(string path, string expectedData, out string detail)
    {
        // A trailing backslash is dropped so the last segment is always the value name, not an
        // empty string.
        string trimmed = (path ?? string.Empty).Trim().TrimEnd('\\');
        int lastSlash = trimmed.LastIndexOf('\\');
        // At least hive, one separator and a value name are needed; "HKEY_CURRENT_USER\Version"
        // gives hive HKEY_CURRENT_USER, empty subkey and value "Version".
        if (lastSlash <= 0)
        {
            detail = $"invalid registry path '{path}' (expected HIVE\\...\\ValueName)";
            return false;
        }

        string keyPath = trimmed.Substring(0, lastSlash);
        string valueName = trimmed.Substring(lastSlash + 1);

        string[] parts = keyPath.Split('\\', 2);
        RegistryKey hiveKey = ParseRegistryHive(parts[0]);
        if (hiveKey == null)
        {
            detail = $"unknown registry hive '{parts[0]}'";
            return false;
        }

        string subkey = parts.Length > 1 ? parts[1] : string.Empty;
        using RegistryKey key = hiveKey.OpenSubKey(subkey);
        if (key == null)
        {
            detail = $"key not found: {keyPath}";
            return false;
        }

        object value = key.GetValue(valueName);
        if (value == null)
        {
            detail = $"value '{valueName}' not found under {keyPath}";
            return false;
        }

        // Empty expected data only asserts that the value itself exists.
        if (string.IsNullOrWhiteSpace(expectedData))
        {
            detail = $"value '{valueName}' exists (data not compared)";
            return true;
        }

        // Non-string data is compared by its ToString form, so a DWORD 1 matches expected "1".
        string actual = value.ToString();
        if (string.Equals(actual?.Trim(), expectedData.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            detail = $"value '{valueName}' data '{actual}' matches expected '{expectedData}'";
            return true;
        }

        detail = $"value '{valueName}' data '{actual}' != expected '{expectedData}'";
        return false;
    }

    public static bool IsLaunchAfterUpdate()
    {
        // The result is computed once per process and then cached, because the first read
        // overwrites the stored version.
        if (_isLaunchAfterUpdate.HasValue)
        {
            return _isLaunchAfterUpdate.Value;
        }

        ReadFirstLaunchValues();
        // ReadFirstLaunchValues always sets both flags, so the null-forgiving access cannot fail.
        return _isLaunchAfterUpdate!.Value;
    }

    public static bool IsFirstLaunch()
    {
        if (_isFirstLaunch.HasValue)
        {
            return _isFirstLaunch.Value;
        }

        ReadFirstLaunchValues();
        return _isFirstLaunch!.Value;
    }

    private static void ReadFirstLaunchValues()
    {
        string currentVersion = ApplicationConstants.Version.ToString();

        string? registryValue = GetRegistryValue(@"HKEY_CURRENT_USER\SOFTWARE\Lorrinia", VersionRegistryValue) as string;

        // No stored version means a fresh install: first launch, not an update.
        if (registryValue == null)
        {
            WriteRegistryValue(RegistryKeyPath, VersionRegistryValue, currentVersion);
            _isFirstLaunch = true;
            _isLaunchAfterUpdate = false;
            return;
        }

        // A different stored version counts as both first launch and launch after update; the new
        // version is stored so the next start reports neither.
        if (registryValue != currentVersion)
        {
            WriteRegistryValue(RegistryKeyPath, VersionRegistryValue, currentVersion);
            _isFirstLaunch = true;
            _isLaunchAfterUpdate = true;
        }
        else
        {
            _isFirstLaunch = false;
            _isLaunchAfterUpdate = false;
        }
    }

    //
    // Summary:
    //     Write value in registry
    public static void WriteRegistryValue(string keyPath, string valueName, string value, RegistryHive hive = RegistryHive.CurrentUser)
    {
        using RegistryKey registryKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default).CreateSubKey(keyPath);
        registryKey.SetValue(valueName, value);
    }

    // Record the port the app-lock listener bound to, as a DWORD under HKCU.
    public static void SaveAppLockTcpPort(int port)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            // Stored as DWORD so GetAppLockTcpPort reads it back as an int.
            key.SetValue(TcpPortRegistryValue, port, RegistryValueKind.DWord);
        }
        catch
        {
            // Best effort.
        }
    }

    public static int? GetAppLockTcpPort()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            object? value = key?.GetValue(TcpPortRegistryValue);
            int? port = null;
            if (value is int intValue)
            {
                port = intValue;
            }
            else if (value is string stringValue && int.TryParse(stringValue, out int parsed))
            {
                port = parsed;
            }

            // Zero and negative ports are treated as not set.
            return port is > 0 ? port : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Hive names must be the full uppercase HKEY_ form; abbreviations such as HKCU give null.
    /// </summary>
    private static RegistryKey? ParseRegistryHive(string hive) => hive switch
    {
        "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
        "HKEY_CURRENT_USER" => Registry.CurrentUser,
        "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
        "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
        "HKEY_USERS" => Registry.Users,
        _ => null,
    };
    private static bool? _isFirstLaunch;

    private static bool? _isLaunchAfterUpdate;

    private const string RegistryKeyPath = @"SOFTWARE\Lorrinia";

    // App-lock TCP listener port.
    private const string TcpPortRegistryValue = "AppLockTcpPort";

    private const string VersionRegistryValue = "Version";
}
