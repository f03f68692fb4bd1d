using System.Diagnostics;

namespace VPNManager.Common.Utils
{
    public static class NetworkUtil
    {
        // Resets Winsock and the TCP/IP stack and flushes the DNS cache; throws when a step fails.
        public static void ResetNetworkSettings()
        {
            Run("netsh", "winsock reset");
            Run("netsh", "int ip reset");
            Run("ipconfig", "/flushdns");
        }

        // Runs the tool and waits for it; throws when it does not start or exits with an error.
        internal static void Run(string fileName, string arguments, string? workingDirectory = null)
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            }) ?? throw new InvalidOperationException($"{fileName} did not start");
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"{fileName} {arguments} exited with {process.ExitCode}");
            }
        }
    }
}
