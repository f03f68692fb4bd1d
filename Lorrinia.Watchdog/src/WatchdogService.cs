/*
 * Runs as a Windows service that waits for the process named Lorrinia to exit and then cleans up
 * after it: it stops other services whose names contain that name, kills the process's children
 * and any remaining matching processes, clears the TCP/IP SearchList registry value and deletes a
 * TAP adapter. OnStart hands the monitoring to a thread-pool task. Each path through
 * StartMonitoring ends in Stop(), so the service serves a single watch cycle per start. Messages
 * go through the static LogAction delegate, which Program assigns before ServiceBase.Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Lorrinia.Watchdog
{
    public class WatchdogService : ServiceBase
    {
        /// <summary>
        /// Delegate for log messages.
        /// </summary>
        /// <param name="message">The log message.</param>
        public delegate void Logger(string message);

        public static Logger? LogAction { get; set; }

        /// <summary>
        /// Cancelled in OnStop; the token is passed only to Task.Run, so it keeps the monitoring
        /// task from starting if cancellation comes first but does not interrupt a WaitForExit
        /// already in progress.
        /// </summary>
        private CancellationTokenSource _cts = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="WatchdogService"/> class.
        /// </summary>
        public WatchdogService()
        {
            ServiceName = WinServiceUtils.ServiceName;
        }

        /// <summary>
        /// Handles the OnStart event of the service.
        /// </summary>
        /// <param name="args">The arguments passed to the service.</param>
        protected override void OnStart(string[] args)
        {
            try
            {
                Log("Lorrinia Watchdog Service starting...");

                // Start monitoring in a background task
                Task.Run(() => StartMonitoring(), _cts.Token);

                // Reached right after queuing the task, so OnStart returns without waiting for the
                // monitored process.
                base.OnStart(args);
                Log("Lorrinia Watchdog Service started successfully.");
            }
            catch (Exception ex) { Log($"Failed to start service: {ex.Message}"); Stop(); }
        }

        /// <summary>
        /// Handles the OnStop event of the service.
        /// </summary>
        protected override void OnStop()
        {
            if (!_cts.IsCancellationRequested) _cts.Cancel();
            base.OnStop();
        }

        /// <summary>
        /// Starts monitoring the main application process.
        /// </summary>
        private void StartMonitoring()
        {
            try
            {
                // GetProcessesByName matches the exact process name, so this service's own
                // "Lorrinia Watcher" process is not returned here.
                var pAll = Process.GetProcessesByName(WinServiceUtils.ApplicationName);

                // If several processes share the name, only the first one returned is watched.
                var mainProcess = pAll.FirstOrDefault();
                if (mainProcess == null)
                {
                    Log("No process found with name Lorrinia. Stopping watchdog.");
                    Stop();
                    return;
                }

                // The process can exit between enumeration and this check; cleanup still runs with
                // its id.
                if (mainProcess.HasExited)
                {
                    Log($"Process {mainProcess.Id} {mainProcess.ProcessName} already exited");
                    ShutdownApplication(mainProcess.Id);
                    return;
                }

                Log($"Started monitoring process: {mainProcess.Id} {mainProcess.ProcessName}");
                // Blocks the task thread with no timeout until the main application ends.
                mainProcess.WaitForExit();
                ShutdownApplication(mainProcess.Id);
            }
            catch (Exception ex) { Log($"Failed to start monitoring: {ex.Message}"); Stop(); }
        }

        /// <summary>
        /// Shuts down the application and performs cleanup.
        /// </summary>
        private void ShutdownApplication(int mainProcessId)
        {
            try
            {
                // Order matters: services stop first, then the process tree, then leftovers, so
                // fewer Lorrinia processes restart or hold the adapter when it is deleted.
                Log("Starting shutdown sequence...");

                // Terminate related services
                TerminateServices(new ServiceController(ServiceName).ServiceName);

                // Terminate child processes and main process
                TerminateChildProcesses(mainProcessId);

                // Reset registry settings
                ResetRegistryDns();

                // Kill any remaining processes related to Lorrinia
                var remainingProcesses = Process.GetProcesses()
                    .Where(p => p.Id != Environment.ProcessId && p.ProcessName.Contains(WinServiceUtils.ApplicationName, StringComparison.OrdinalIgnoreCase));

                // The filter excludes Environment.ProcessId because this executable's own name
                // contains the application name and would otherwise kill itself mid-cleanup.
                foreach (var process in remainingProcesses)
                {
                    try
                    {
                        Log($"Killing process: {process.ProcessName} (ID: {process.Id})");
                        process.Kill();
                        // Waits for each kill to finish so the adapter is deleted only after
                        // matching processes are gone.
                        process.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        Log($"Error killing process {process.Id}: {ex.Message}");
                    }
                }

                DeleteTapAdapter();

                Log("Shutdown sequence completed. Stopping watchdog service...");
                // Stop is called on success and on failure alike, ending the service after one
                // cleanup.
                Stop();
            }
            catch (Exception ex)
            {
                Log($"Error in ShutdownApplication: {ex.Message}");
                Stop();
            }
        }

        /// <summary>
        /// Terminates related services.
        /// </summary>
        /// <param name="excludeServiceName">The name of the service to exclude from termination.</param>
        private static void TerminateServices(string excludeServiceName)
        {
            try
            {
                Log("Terminating related services.");
                // Passing this service's own name as the exclusion matters because "Lorrinia
                // Watcher" contains "Lorrinia" and would otherwise be stopped by itself.
                var services = ServiceController.GetServices()
                    .Where(s => s.ServiceName.Contains(WinServiceUtils.ApplicationName, StringComparison.OrdinalIgnoreCase) && !s.ServiceName.Equals(excludeServiceName, StringComparison.OrdinalIgnoreCase));

                foreach (var service in services)
                {
                    try
                    {
                        // Services in any state other than Running, including StartPending, are
                        // left alone.
                        if (service.Status == ServiceControllerStatus.Running)
                        {
                            Log($"Stopping service: {service.ServiceName}");
                            service.Stop();
                            // Waits up to 10 seconds; a timeout throws, is logged below, and the
                            // loop moves on to the next service.
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"Error stopping service {service.ServiceName}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Error in TerminateServices: {ex.Message}");
            }
        }

        private static void DeleteTapAdapter()
        {
            try
            {
                // Runs tapctl from the OpenVPN folder beside this executable, with both output
                // streams redirected so nothing is shown and stderr can be inspected.
                var psi = new ProcessStartInfo
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPN", "tapctl.exe"),
                    Arguments = $"delete \"Lorrinia OpenVPN Adapter\"",
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                using var process = new Process { StartInfo = psi };
                process.Start();
                process.WaitForExit();

                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                // Success is judged only by an empty stderr; the exit code is not read.
                if (!string.IsNullOrWhiteSpace(error)) Log($"Failed to delete TAP Adapter:\n{error}");
            }
            catch (Exception ex)
            {
                Log($"Failed to delete TAP Adapter: {ex.Message}");
            }
        }

        /// <summary>
        /// Terminates child processes of a given parent process.
        /// </summary>
        /// <param name="parentProcessId">The ID of the parent process.</param>
        private static void TerminateChildProcesses(int parentProcessId)
        {
            try
            {
                Log($"Terminating child processes of parent process ID: {parentProcessId}");

                // WMI is used because Process offers no parent id; only direct children are found,
                // not grandchildren.
                using var searcher = new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessId={parentProcessId}");
                using var results = searcher.Get();

                foreach (ManagementObject mo in results)
                {
                    try
                    {
                        int childProcessId = Convert.ToInt32(mo["ProcessId"]);

                        // Skipped because the watchdog itself could appear as a child of the main
                        // process.
                        if (childProcessId == Environment.ProcessId) continue;

                        // A child that exited after the query makes this throw; the empty catch
                        // below just moves to the next child.
                        var childProcess = Process.GetProcessById(childProcessId);

                        Log($"Killing child process ID: {childProcessId} {childProcess.ProcessName}");
                        childProcess.Kill();
                        childProcess.WaitForExit();
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to terminate child processes: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets registry DNS settings.
        /// </summary>
        private static void ResetRegistryDns()
        {
            try
            {
                // Opened writable under HKLM, which needs administrative rights; a failure to open
                // throws and is logged below.
                using var regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", true);
                if (regKey == null)
                {
                    Log(@"Registry path not found: SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
                    return;
                }
                // Overwrites SearchList with an empty string rather than deleting the value, so
                // the value still exists afterwards.
                regKey.SetValue("SearchList", string.Empty, RegistryValueKind.String);
                Log(@"Successfully set registry value: SearchList to an empty string at SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
            }
            catch (Exception ex)
            {
                Log($"Failed to reset registry DNS: {ex.Message}");
            }
        }

        /// <summary>
        /// When LogAction is unset, the null-conditional call turns every log into a no-op.
        /// </summary>
        private static void Log(string message) => LogAction?.Invoke(message);
    }
}
