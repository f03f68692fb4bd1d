using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Lorrinia.Watchdog
{
    /// <summary>
    /// Provides utility methods for managing Windows services, including registration and startup.
    /// </summary>
    public static class WinServiceUtils
    {
        /// <summary>
        /// Delegate for logging messages.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public delegate void Logger(string message);
        /// <summary>
        /// When no delegate is assigned, messages from this class are dropped.
        /// </summary>
        public static Logger? LogAction { get; set; }

        /// <summary>
        /// Also serves as the substring matched against process and service names during cleanup.
        /// </summary>
        public const string ApplicationName = "Lorrinia";
        public const string ApplicationExeName = "Lorrinia.exe";
        /// <summary>
        /// Also used as the display name at creation and when the configuration is updated.
        /// </summary>
        public const string ServiceName = "Lorrinia Watcher";
        public const string WatchdogArg = "--watchdog";
        public const string BackgroundArg = "--background";

        /// <summary>
        /// Constant representing the SC_MANAGER_CREATE_SERVICE access right.
        /// </summary>
        private const uint SC_MANAGER_CREATE_SERVICE = 0x0002;

        /// <summary>
        /// Constant representing the SC_MANAGER_CONNECT access right.
        /// </summary>
        private const uint SC_MANAGER_CONNECT = 0x0001;

        /// <summary>
        /// Constant representing the SERVICE_START access right.
        /// </summary>
        private const uint SERVICE_START = 0x0010;

        /// <summary>
        /// Constant representing the SERVICE_STOP access right.
        /// </summary>
        private const uint SERVICE_STOP = 0x0020;

        /// <summary>
        /// Constant representing the SERVICE_QUERY_STATUS access right.
        /// </summary>
        private const uint SERVICE_QUERY_STATUS = 0x0004;

        /// <summary>
        /// Constant representing the SERVICE_CHANGE_CONFIG access right.
        /// </summary>
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;

        /// <summary>
        /// Constant representing the minimal access rights required for the service.
        /// </summary>
        private const uint MINIMAL_ACCESS = SERVICE_START | SERVICE_STOP | SERVICE_QUERY_STATUS | SERVICE_CHANGE_CONFIG;

        /// <summary>
        /// Constant representing the required access rights for the service.
        /// </summary>
        private const uint REQUIRED_ACCESS = SERVICE_STOP | SERVICE_QUERY_STATUS;

        /// <summary>
        /// Constant representing the SERVICE_WIN32_OWN_PROCESS service type.
        /// </summary>
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;

        /// <summary>
        /// Constant representing the SERVICE_DEMAND_START service start type.
        /// </summary>
        private const uint SERVICE_DEMAND_START = 0x00000003;

        /// <summary>
        /// Constant representing the SERVICE_ERROR_NORMAL error control type.
        /// </summary>
        private const uint SERVICE_ERROR_NORMAL = 0x00000001;

        #region DLL Imports
        /// <summary>
        /// Opens a handle to the service control manager database.
        /// </summary>
        /// <param name="lpMachineName">The name of the target computer.</param>
        /// <param name="lpDatabaseName">The name of the service control manager database.</param>
        /// <param name="dwDesiredAccess">The access to the service control manager.</param>
        /// <returns>A handle to the specified service control manager database.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess);

        /// <summary>
        /// Opens an existing service.
        /// </summary>
        /// <param name="hSCManager">A handle to the service control manager database.</param>
        /// <param name="lpServiceName">The name of the service to open.</param>
        /// <param name="dwDesiredAccess">The access to the service.</param>
        /// <returns>A handle to the specified service.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        /// <summary>
        /// Marks the specified service for deletion from the service control manager database.
        /// </summary>
        /// <param name="hService">A handle to the service to be deleted.</param>
        /// <returns>True if the function succeeds; otherwise, false.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DeleteService(IntPtr hService);

        /// <summary>
        /// Closes a handle to a service control manager or service object.
        /// </summary>
        /// <param name="hSCObject">A handle to the service control manager or service object.</param>
        /// <returns>True if the function succeeds; otherwise, false.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Creates a service object and adds it to the specified service control manager database.
        /// </summary>
        /// <param name="hSCManager">A handle to the service control manager database.</param>
        /// <param name="lpServiceName">The name of the service to install.</param>
        /// <param name="lpDisplayName">The display name to be used by user interface programs to identify the service.</param>
        /// <param name="dwDesiredAccess">The access to the service.</param>
        /// <param name="dwServiceType">The service type.</param>
        /// <param name="dwStartType">The service start options.</param>
        /// <param name="dwErrorControl">The severity of the error if this service fails to start.</param>
        /// <param name="lpBinaryPathName">The fully qualified path to the service binary file.</param>
        /// <param name="lpLoadOrderGroup">The names of the load ordering groups of which this service is a member.</param>
        /// <param name="lpdwTagId">A pointer to a variable that receives the tag identifier of the service within its group.</param>
        /// <param name="lpDependencies">A pointer to a double null-terminated array of null-separated names of services or load ordering groups that the system must start before this service.</param>
        /// <param name="lpServiceStartName">The name of the account under which the service should run.</param>
        /// <param name="lpPassword">The password to the account specified by the lpServiceStartName parameter.</param>
        /// <returns>A handle to the created service.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr CreateService(
            IntPtr hSCManager, string lpServiceName, string lpDisplayName,
            uint dwDesiredAccess, uint dwServiceType, uint dwStartType,
            uint dwErrorControl, string lpBinaryPathName, string? lpLoadOrderGroup,
            IntPtr lpdwTagId, string? lpDependencies, string? lpServiceStartName, string? lpPassword);

        /// <summary>
        /// Changes the configuration parameters of a service.
        /// </summary>
        /// <param name="hService">A handle to the service.</param>
        /// <param name="dwServiceType">The service type.</param>
        /// <param name="dwStartType">The service start options.</param>
        /// <param name="dwErrorControl">The severity of the error if this service fails to start.</param>
        /// <param name="lpBinaryPathName">The fully qualified path to the service binary file.</param>
        /// <param name="lpLoadOrderGroup">The names of the load ordering groups of which this service is a member.</param>
        /// <param name="lpdwTagId">A pointer to a variable that receives the tag identifier of the service within its group.</param>
        /// <param name="lpDependencies">A pointer to a double null-terminated array of null-separated names of services or load ordering groups that the system must start before this service.</param>
        /// <param name="lpServiceStartName">The name of the account under which the service should run.</param>
        /// <param name="lpPassword">The password to the account specified by the lpServiceStartName parameter.</param>
        /// <param name="lpDisplayName">The display name to be used by user interface programs to identify the service.</param>
        /// <returns>True if the function succeeds; otherwise, false.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ChangeServiceConfig(
            IntPtr hService, uint dwServiceType, uint dwStartType,
            uint dwErrorControl, string lpBinaryPathName, string? lpLoadOrderGroup,
            IntPtr lpdwTagId, string? lpDependencies, string? lpServiceStartName, string? lpPassword,
            string? lpDisplayName);

        /// <summary>
        /// Starts a service.
        /// </summary>
        /// <param name="hService">A handle to the service.</param>
        /// <param name="dwNumServiceArgs">The number of strings in the lpServiceArgVectors array.</param>
        /// <param name="lpServiceArgVectors">A pointer to an array of strings that contains the arguments to be passed to the service.</param>
        /// <returns>True if the function succeeds; otherwise, false.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool StartService(IntPtr hService, uint dwNumServiceArgs, string?[]? lpServiceArgVectors);
        #endregion


        /// <summary>
        /// Registers a Windows service with the specified name, executable path, and arguments.
        /// </summary>
        /// <param name="serviceName">The name of the service to register.</param>
        /// <param name="exePath">The path to the service executable.</param>
        /// <param name="arguments">The arguments to pass to the service executable.</param>
        /// <returns>The handle to the registered service.</returns>
        private static IntPtr Register(string serviceName, string exePath, string arguments)
        {
            Log($"Registering service: {serviceName} with path: {exePath} and arguments: {arguments}");

            // Create rights are needed here because the service may not exist yet and may have to
            // be created.
            var scManager = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE | SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero)
            {
                Log("Failed to open Service Control Manager.");
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // A zero handle is taken to mean the service is absent, but other failures such as
            // access denied also lead to an attempt to create it.
            // The handle is used below for ChangeServiceConfig and returned for StartService, so it
            // needs the change-config and start rights as well.
            var serviceHandle = OpenService(scManager, serviceName, MINIMAL_ACCESS);
            if (serviceHandle == IntPtr.Zero)
            {
                Log("Service not found. Attempting to create service.");
                // The binary path is the quoted executable followed by the background argument, so
                // a run under the control manager takes the service branch in Main.
                serviceHandle = CreateService(scManager, serviceName, serviceName,
                    MINIMAL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL,
                    $"{exePath} {arguments}", null, IntPtr.Zero, null, null, null);

                if (serviceHandle == IntPtr.Zero)
                {
                    Log("Failed to create service.");
                    // The error code is read before CloseServiceHandle, which may overwrite it.
                    var error = Marshal.GetLastWin32Error();
                    CloseServiceHandle(scManager);
                    throw new Win32Exception(error);
                }

                Log("Service created successfully.");
            }
            else
            {
                Log("Service found. Attempting to update configuration.");
                // Rewrites the path and start type of an existing registration so it points at the
                // current install directory.
                if (!ChangeServiceConfig(serviceHandle, SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL,
                    $"{exePath} {arguments}", null, IntPtr.Zero, null, null, null, serviceName))
                {
                    Log("Failed to update service configuration.");
                    var error = Marshal.GetLastWin32Error();
                    CloseServiceHandle(serviceHandle);
                    CloseServiceHandle(scManager);
                    throw new Win32Exception(error);
                }

                Log("Service configuration updated successfully.");
            }

            // Ownership of the returned service handle passes to the caller; only the manager
            // handle is closed here.
            CloseServiceHandle(scManager);
            return serviceHandle;
        }

        /// <summary>
        /// Retrieves the service controller for the watchdog service.
        /// </summary>
        /// <returns>The service controller if found; otherwise, null.</returns>
        public static ServiceController? GetServiceController()
        {
            Log("Attempting to retrieve ServiceController.");

            try
            {
                var sc = new ServiceController(ServiceName);
                // Reading Status forces the lookup; the constructor alone does not throw for a
                // service that does not exist.
                var status = sc.Status;

                Log($"ServiceController retrieved successfully. Status: {status}");
                return sc;
            }
            catch (InvalidOperationException)
            {
                // Reached when the service does not exist, or when the status query fails with an
                // InvalidOperationException.
                Log("ServiceController not found or service is not running.");
            }

            return null;
        }

        /// <summary>
        /// Registers the background service based on the base directory.
        /// </summary>
        /// <returns>The handle to the registered service.</returns>
        public static IntPtr RegisterService()
        {
            // The quotes keep a base directory containing spaces intact on the service command
            // line. BaseDirectory usually ends with a separator, which gives a doubled backslash
            // that Windows accepts.
            var filePath = $"\"{AppDomain.CurrentDomain.BaseDirectory}\\{ApplicationName} Watcher.exe\"";

            Log("Registering service via RegisterService method. " + filePath);
            return Register(ServiceName, filePath, BackgroundArg);
        }

        /// <summary>
        /// Starts the specified service.
        /// </summary>
        /// <param name="serviceHandle">The handle to the service.</param>
        /// <returns>True if the service is successfully started; otherwise, false.</returns>
        public static bool Start(IntPtr serviceHandle)
        {
            // Closes the service handle only when starting fails; on success the caller keeps it.
            Log("Attempting to start service.");

            // This manager handle is opened only to be closed again; StartService uses the service
            // handle alone.
            var scManager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero)
            {
                Log("Failed to open Service Control Manager.");
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            if (serviceHandle == IntPtr.Zero)
            {
                Log("Invalid service handle.");
                CloseServiceHandle(scManager);
                throw new InvalidOperationException("Service handle is invalid or the service does not exist.");
            }

            // Passing no arguments means the service's OnStart receives an empty array.
            var result = StartService(serviceHandle, 0, null);
            if (!result)
            {
                var error = Marshal.GetLastWin32Error();
                // A zero error still leads to a Win32Exception below, so a false result always
                // throws.
                if (error is 0)
                {
                    Log("StartService returned false, but no error code was set.");
                }
                else
                {
                    Log($"StartService failed with error code: {error} - {new Win32Exception(error).Message}");
                }

                CloseServiceHandle(scManager);
                CloseServiceHandle(serviceHandle);

                throw new Win32Exception(error);
            }

            Log("Service started successfully.");
            CloseServiceHandle(scManager);
            return result;
        }

        /// <summary>
        /// Treats a pending start as active, so callers do not issue a second start while one is
        /// still in progress.
        /// </summary>
        public static bool IsActive(this ServiceControllerStatus status)
        {
            Log($"Checking if service status {status} is active.");

            return status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
        }

        private static void Log(string message) => LogAction?.Invoke(message);
    }
}
