/*
 * Decides how a launch of the executable proceeds before the WPF app exists. Main sets the working
 * directory and hands WireGuard arguments off. On a restart it asks the running instance to shut
 * down, waits for it and kills leftover OpenVPN processes. It then takes the single-instance lock
 * and starts the app, relaunching elevated when not running as administrator.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Lorrinia.App.Utilities;
using Lorrinia.Infrastructure.Constants;
using VPNManager.WireGuard;

namespace Lorrinia.App;

class Program {
    [STAThread]
    static void Main(string[] args) {
        // Relative paths such as the tray icon's Icon.ico resolve against the application folder,
        // wherever the process was launched from.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

        // When ArgsCheck returns true, the arguments were meant for the WireGuard side and the app
        // is not started.
        if (WireGuardClient.ArgsCheck(args)) return;

        if (args.Contains(ApplicationConstants.RestartArg)) {
            SingleInstanceAppLock.SendSocketCommand(ApplicationConstants.ShutdownMsg);
            WaitForProcessTermination(ApplicationConstants.RestartTerminationTimeout);
            TerminateOrphanedOpenVpn();
        }

        var appLock = new SingleInstanceAppLock();
        // If the lock is not acquired, this process exits; the arguments are passed to the lock.
        if (!appLock.TryAcquireExclusiveLock(args)) return;

        StartApplication(args);
    }

    static bool IsRunningAsAdmin() {
        var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Launches the same executable with the runas verb, which needs shell execute and makes
    /// Windows ask for elevation; if the user declines, Process.Start throws, the error is ignored,
    /// and nothing starts.
    /// </summary>
    static void RestartAsAdmin(string[] args) {
        string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exePath))
            return;

        var startInfo = new ProcessStartInfo(exePath, args) {
            UseShellExecute = true,
            Verb = "runas"
        };

        try {
            System.Diagnostics.Process.Start(startInfo);
        } catch {
        }
    }
    /// <summary>
    /// A non-admin process only spawns the elevated copy and returns, ending itself. Any exception
    /// escaping app.Run is written to a timestamped Crash_ log file in the application folder.
    /// </summary>
    static void StartApplication(string[] args) {
        try {
            if (!IsRunningAsAdmin()) {
                RestartAsAdmin(args);
                return;
            };
            var app = new App();
            app.InitializeComponent();
            app.Run();
        } catch (Exception e) {
            var message = e.ToString();
            var processDir = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText(Path.Combine(processDir, $"Crash_{DateTime.Now:dd_MM_yyyy_hh_mm_ss}.log"), message);
        }
    }

    /// <summary>
    /// Kills only openvpn processes whose executable lies under this application's folder, leaving
    /// other installations alone; a process whose module can't be read is skipped by the
    /// per-process catch.
    /// </summary>
    static void TerminateOrphanedOpenVpn() {
        try {
            var processDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName("openvpn")) {
                try {
                    var path = proc.MainModule?.FileName;
                    if (string.IsNullOrEmpty(path)) continue;
                    if (!path.StartsWith(processDir, StringComparison.OrdinalIgnoreCase)) continue;
                    proc.Kill();
                    proc.WaitForExit(ApplicationConstants.ProcessTerminationTimeout);
                } catch { }
            }
        } catch { }
    }

    /// <summary>
    /// Waits for every other process with this executable's name, killing any still running after
    /// the timeout; the timeout applies per process, so with a timeout of T two lingering processes
    /// can take up to 2T.
    /// </summary>
    static void WaitForProcessTermination(int timeoutMilliseconds) {
        try {
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(currentProcess.ProcessName).Where(p => p.Id != currentProcess.Id)) {
                try {
                    if (!process.WaitForExit(timeoutMilliseconds))
                        process.Kill();
                } catch {
                }
            }
        } catch {
        }
    }
}
