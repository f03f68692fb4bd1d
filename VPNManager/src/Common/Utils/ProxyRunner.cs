/*
 * Starts and stops one local xray proxy process, held in a static field that both methods share.
 * Starting first stops the held process, so at most one tracked proxy exists at a time. Stopping
 * kills it, waits up to five seconds and clears the handle.
 */
using System.Diagnostics;

namespace VPNManager.Common.Utils
{
    public class XRayProxyParams
    {
        // Xray config file (JSON) for the local proxy in front of OpenVPN.
        public string ConfigFile { get; set; } = "";
    }

    // Runs xray.exe, which sits beside the application, as a local proxy for OpenVPN.
    public static class ProxyRunner
    {
        private static Process? _proxyProcess;

        /// <summary>
        /// False when no proxy was started, when Process.Start returned null, or when the process
        /// has exited.
        /// </summary>
        public static bool IsVpnProxyRunning => _proxyProcess is { HasExited: false };

        public static void RunVPNXRayProxy(XRayProxyParams proxyParams)
        {
            StopVPNXRayProxy();
            _proxyProcess = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xray.exe"),
                Arguments = $"run -c \"{proxyParams.ConfigFile}\"",
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }

        public static void StopVPNXRayProxy()
        {
            try
            {
                if (IsVpnProxyRunning)
                {
                    _proxyProcess!.Kill();
                    _proxyProcess.WaitForExit(5000);
                }
            }
            catch { }
            // Disposed and cleared even when Kill failed, so the next start begins with no handle.
            _proxyProcess?.Dispose();
            _proxyProcess = null;
        }
    }
}
