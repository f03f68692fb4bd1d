/*
 * Reports the process architecture as a short folder-style prefix and maps the running OS version
 * to a WindowsVersion value.
 */
using System;
using System.Runtime.InteropServices;

namespace VPNManager.Common.TapHelpers
{
    internal static class SystemCharacteristicsProvider
    {
        /// <summary>
        /// Arm and Arm64 both give "arm64"; any other architecture gives null, which callers have
        /// to handle.
        /// </summary>
        internal static string GetArchitecturePrefix() => RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "x86",
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.Arm => "arm64",
            _ => null
        };

        /// <summary>
        /// Only Win32NT with major version 6 or 10 gives a supported value. For example, 6.1 gives
        /// Seven, 6.3 falls to the default branch and gives EightOne, and 6.0 gives Unsupported.
        /// Any other major version, or a non-NT platform, also gives Unsupported.
        /// </summary>
        internal static WindowsVersion GetOSInfo()
        {
            var os = Environment.OSVersion;
            var ver = os.Version;

            if (os.Platform == PlatformID.Win32NT)
            {
                switch (ver.Major)
                {
                    case 6:
                        switch (ver.Minor)
                        {
                            case 0:
                                {
                                    return WindowsVersion.Unsupported;
                                }
                            case 1:
                                {
                                    return WindowsVersion.Seven;
                                }
                            case 2:
                                {
                                    return WindowsVersion.Eight;
                                }
                            default:
                                {
                                    return WindowsVersion.EightOne;
                                }
                        }
                    case 10: //Microsoft не разделяет Windows 10 на версии
                        // Windows 11 also reports major version 10, so it maps here as well.
                        return WindowsVersion.Ten;
                }
            }
            return WindowsVersion.Unsupported;
        }
    }
}
