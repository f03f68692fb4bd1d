/*
 * Installs, starts, stops and deletes the Windows service that hosts one WireGuard tunnel, and
 * opens that tunnel's adapter for statistics. Add and Remove derive the same service name from the
 * config file name, and each opens and closes its own service control manager handle. Add first
 * removes a leftover service of that name. It then creates the service, sets its SID type and
 * description, starts it and, when ephemeral, marks it for deletion at once. Remove stops the
 * service, optionally waits for the stop, then deletes it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using VPNManager.WireGuard.Tunnel.Driver;

namespace VPNManager.WireGuard.Tunnel;

/// <summary>
/// The tunnel as a Windows service named "WireGuardTunnel: &lt;name&gt;", where the name is the
/// config file name without extension. The service runs this executable as
/// "&lt;exe&gt;" /service "&lt;conf&gt;" &lt;pid&gt;, which WireGuardClient.ArgsCheck hands to Run.
/// </summary>
public static class Service
{
    /// <summary>
    /// Add and Remove share this prefix, so both reach the same service: "C:\cfg\wg0.conf" gives
    /// "WireGuardTunnel: wg0".
    /// </summary>
    private const string ServiceNamePrefix = "WireGuardTunnel";

    /// <summary>
    /// Prefix of the display name; it is read when Add runs, so it must be set before then.
    /// </summary>
    public static string LongName { get; set; } = "WireGuard Tunnel";

    /// <summary>
    /// Written to the service description by Add.
    /// </summary>
    public static string Description { get; set; } = "WireGuard Tunnel";

    /// <summary>
    /// Called inside the service process; the config path is passed to tunnel.dll as a UTF-16
    /// string with the cdecl convention.
    /// </summary>
    [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Run([MarshalAs(UnmanagedType.LPWStr)] string configFile);

    // Throws while the adapter does not exist yet.
    public static Adapter GetAdapter(string configFile)
    {
        // The adapter name is the tunnel name, the same suffix the service name uses.
        return new Adapter(Path.GetFileNameWithoutExtension(configFile));
    }

    public static void Add(string configFile, bool ephemeral)
    {
        var tunnelName = Path.GetFileNameWithoutExtension(configFile);
        var serviceName = $"{ServiceNamePrefix}: {tunnelName}";
        var displayName = $"{LongName}: {tunnelName}";
        // The quotes keep paths with spaces intact; the process id is that of the process calling
        // Add.
        var pathAndArgs = $"\"{Environment.ProcessPath}\" /service \"{configFile}\" {Environment.ProcessId}";

        // Creating and opening services needs these rights, so without them this throws before
        // anything changes.
        var scm = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
        if (scm == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            // A service left over from an earlier run is removed first.
            var service = Win32.OpenService(scm, serviceName, Win32.ServiceAccessRights.AllAccess);
            if (service != IntPtr.Zero)
            {
                // The probe handle is closed first because Remove opens its own and waits for the
                // stop. A failed removal is ignored here and shows up as CreateService's error
                // instead.
                Win32.CloseServiceHandle(service);
                try
                {
                    Remove(configFile, true);
                }
                catch { }
            }

            // Demand start means the service runs only when StartService is called. The dependency
            // list must end in a double NUL: the literal's trailing \0 plus the terminator added
            // by marshalling close it, so the service starts after Nsi and TcpIp.
            service = Win32.CreateService(scm, serviceName, displayName, Win32.ServiceAccessRights.AllAccess,
                Win32.ServiceType.Win32OwnProcess, Win32.ServiceStartType.DemandStart, Win32.ServiceError.Normal,
                pathAndArgs, null, IntPtr.Zero, "Nsi\0TcpIp\0", null, null);
            if (service == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                // An unrestricted service SID type gives the service's token its own per-service
                // SID.
                var sidInfo = new Win32.ServiceSidInfo { dwServiceSidType = Win32.ServiceSidType.Unrestricted };
                if (!Win32.ChangeServiceConfig2(service, Win32.ServiceConfigType.SidInfo, ref sidInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var description = new Win32.ServiceDescription { lpDescription = Description };
                if (!Win32.ChangeServiceConfig2(service, Win32.ServiceConfigType.Description, ref description))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // No arguments are passed; the service gets the config path and process id from
                // its command line.
                if (!Win32.StartService(service, 0, null))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // An ephemeral service is marked for deletion while it runs, so it goes away when it stops.
                if (ephemeral && !Win32.DeleteService(service))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // If a later step throws, the created service stays installed, and the next Add
                // for the same file removes it first.
                Win32.CloseServiceHandle(service);
            }
        }
        finally
        {
            Win32.CloseServiceHandle(scm);
        }
    }

    // Stops the service, waits up to 180 s for it to stop and deletes it. A service that no longer
    // exists counts as removed; any other failure throws.
    public static void Remove(string configFile, bool waitForStop)
    {
        // Same naming rule as Add, so a path such as "D:\other\wg0.conf" targets the same service
        // as "C:\cfg\wg0.conf".
        var serviceName = $"{ServiceNamePrefix}: {Path.GetFileNameWithoutExtension(configFile)}";

        var scm = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
        if (scm == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            var service = Win32.OpenService(scm, serviceName, Win32.ServiceAccessRights.AllAccess);
            if (service == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                if (error == Win32.ERROR_SERVICE_DOES_NOT_EXIST)
                {
                    // A service that does not exist returns without error, so calling Remove twice
                    // is harmless.
                    return;
                }
                throw new Win32Exception(error);
            }

            try
            {
                var status = new Win32.ServiceStatus();
                if (!Win32.ControlService(service, Win32.ServiceControl.Stop, status))
                {
                    var error = Marshal.GetLastWin32Error();
                    // ERROR_SERVICE_NOT_ACTIVE means the service was already stopped, so the
                    // method carries on to deletion.
                    if (error != Win32.ERROR_SERVICE_NOT_ACTIVE)
                    {
                        throw new Win32Exception(error);
                    }
                }

                if (waitForStop)
                {
                    // Polls once a second, at most 180 times. A failed QueryServiceStatus ends the
                    // loop early, with status holding whatever was last read.
                    for (int i = 0; i < 180 && Win32.QueryServiceStatus(service, status) && status.dwCurrentState != Win32.ServiceState.Stopped; i++)
                    {
                        Thread.Sleep(1000);
                    }
                    // On timeout the service is left undeleted.
                    if (status.dwCurrentState != Win32.ServiceState.Stopped)
                    {
                        throw new TimeoutException($"Service {serviceName} did not stop");
                    }
                }

                // Without waiting, DeleteService only marks a running service, and the service
                // control manager removes it once it stops.
                if (!Win32.DeleteService(service))
                {
                    var error = Marshal.GetLastWin32Error();
                    // The error that means the service is already marked, for example by an
                    // ephemeral Add, counts as success.
                    if (error != Win32.ERROR_SERVICE_MARKED_FOR_DELETE)
                    {
                        throw new Win32Exception(error);
                    }
                }
            }
            finally
            {
                Win32.CloseServiceHandle(service);
            }
        }
        finally
        {
            Win32.CloseServiceHandle(scm);
        }
    }
}
