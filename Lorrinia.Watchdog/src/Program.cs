using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Lorrinia.Watchdog
{
    /// <summary>
    /// Entry point for three modes chosen by the first argument: none launches the client, the
    /// watchdog argument registers and starts the service, the background argument runs as the
    /// service itself.
    /// </summary>
    internal class Program
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// Any argument that matches neither constant falls through every branch and the process
        /// exits without doing anything.
        /// </summary>
        private static void Main(string[] args)
        {
            // Set the log delegates
            WinServiceUtils.LogAction = Log;
            // Both delegates are set before anything else so that registration and service code
            // log through the same sink.
            WatchdogService.LogAction = Log;

            try
            {
                // Log execution
                Log($"Watcher started. Arguments: {string.Join(" | ", args)}");

                // Determine mode
                if (args.Length == 0)
                {
                    // No arguments, run the main application
                    RunMainApp();
                }
                else if (args[0].Equals(WinServiceUtils.WatchdogArg, StringComparison.OrdinalIgnoreCase))
                {
                    // Run in watchdog mode
                    RunBackgroundService();
                }
                else if (args[0].Equals(WinServiceUtils.BackgroundArg, StringComparison.OrdinalIgnoreCase))
                {
                    // Start the background service
                    StartService();
                }
            }
            catch (Exception ex)
            {
                // Log any exceptions
                Log($"Error in Main: {ex.Message}");
            }
        }

        /// <summary>
        /// Launches the client elevated through the shell; a declined elevation prompt surfaces as
        /// an exception and is only logged.
        /// </summary>
        private static void RunMainApp()
        {
            var appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorrinia.exe");
            if (!File.Exists(appPath))
            {
                Log("Main application executable not found.");
                return;
            }

            try
            {
                // The runas verb works only with UseShellExecute set to true, since elevation is
                // requested by the shell rather than by CreateProcess.
                var psi = new ProcessStartInfo
                {
                    FileName = appPath,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(appPath)
                };

                System.Diagnostics.Process.Start(psi);
                Log("Main application launched successfully.");
            }
            catch (Exception ex)
            {
                Log($"Error launching main application: {ex.Message}");
            }
        }

        /// <summary>
        /// Ensures the watchdog service exists and is started; if the service is in any state other
        /// than Stopped it returns without starting it again.
        /// </summary>
        public static void RunBackgroundService()
        {
            Log("RunBackgroundService started.");

            // Attempt to get the service controller
            using var serviceController = WinServiceUtils.GetServiceController();
            Log(serviceController == null
                ? "ServiceController not found. Attempting to register service."
                : $"ServiceController found. Current status: {serviceController.Status}");

            // Stays zero when registration fails, which the check below turns into an exception
            // rather than a call to Start with a null handle.
            var serviceHandle = IntPtr.Zero;

            try
            {
                if (serviceController == null)
                {
                    // Register the service if controller does not exist
                    serviceHandle = WinServiceUtils.RegisterService();
                    Log(serviceHandle != IntPtr.Zero
                        ? "Service registered successfully."
                        : "Failed to register service.");
                }
                else if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    // Check if service is already running
                    Log($"Service is already running or not in a stopped state. Current status: {serviceController.Status}");
                    // A running or pending service is left as is, so repeated launches do not try
                    // to start it twice.
                    return;
                }
                else
                {
                    // Registering again points a stopped service at this install's executable and
                    // gives a handle owned here, with the start right.
                    serviceHandle = WinServiceUtils.RegisterService();
                    Log("Obtained service handle.");
                }

                // Validate the service handle
                if (serviceHandle == IntPtr.Zero)
                {
                    Log("Service handle is invalid. Throwing exception.");
                    // Rethrown below as well, so the caller in Main sees the failure and logs it a
                    // second time.
                    throw new InvalidOperationException("Failed to start service");
                }

                // Start the service
                Log("Starting service...");
                // Start closes the service handle only on failure; on success it stays open until
                // the process exits.
                WinServiceUtils.Start(serviceHandle);
                Log("Service started successfully.");
            }
            catch (Exception ex)
            {
                // Handle exceptions during service start
                Log($"Error in RunBackgroundService: {ex.Message}");
                // Rethrowing keeps the failure visible to Main, which logs it instead of letting
                // the process crash.
                throw;
            }
            finally
            {
                Log("RunBackgroundService finished.");
            }
        }

        /// <summary>
        /// Called when the service control manager launches the executable with the background
        /// argument; ServiceBase.Run blocks until the service stops.
        /// </summary>
        private static void StartService()
        {
            var service = new WatchdogService();
            ServiceBase.Run(service);
        }

        /// <summary>
        /// Logging is a no-op here, so every message from both classes is discarded.
        /// </summary>
        private static void Log(string message)
        {
        }
    }
}
