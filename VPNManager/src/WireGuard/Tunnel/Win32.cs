/*
 * Declares the advapi32 service control manager functions, with the flag values, states, error
 * codes and structs that Service needs to add, start, stop, poll and delete its tunnel service.
 * Handles come from OpenSCManager and then OpenService or CreateService, and are released with
 * CloseServiceHandle. Entry points ending in W, with CharSet.Unicode, marshal strings as UTF-16.
 * SetLastError lets callers read the failure code with Marshal.GetLastWin32Error after a false or
 * zero result.
 */
using System.Runtime.InteropServices;

namespace VPNManager.WireGuard.Tunnel;

/// <summary>
/// Service control manager calls from advapi32, as used to add, watch and remove the tunnel
/// service.
/// </summary>
public static class Win32
{
    /// <summary>
    /// Flag values combine by OR: AllAccess is 0xF0000 | 0x3F = 0xF003F.
    /// </summary>
    [Flags]
    public enum ScmAccessRights : uint
    {
        Connect = 0x0001,
        CreateService = 0x0002,
        EnumerateService = 0x0004,
        Lock = 0x0008,
        QueryLockStatus = 0x0010,
        ModifyBootConfig = 0x0020,
        StandardRightsRequired = 0xF0000,
        AllAccess = StandardRightsRequired | Connect | CreateService | EnumerateService | Lock | QueryLockStatus | ModifyBootConfig
    }

    /// <summary>
    /// AllAccess is 0xF0000 | 0x1FF = 0xF01FF. Delete is not ORed in separately, but its 0x10000
    /// bit already lies inside StandardRightsRequired, so DeleteService works on a handle opened
    /// with AllAccess.
    /// </summary>
    [Flags]
    public enum ServiceAccessRights : uint
    {
        QueryConfig = 0x0001,
        ChangeConfig = 0x0002,
        QueryStatus = 0x0004,
        EnumerateDependents = 0x0008,
        Start = 0x0010,
        Stop = 0x0020,
        PauseContinue = 0x0040,
        Interrogate = 0x0080,
        UserDefinedControl = 0x0100,
        Delete = 0x00010000,
        StandardRightsRequired = 0xF0000,
        AllAccess = StandardRightsRequired | QueryConfig | ChangeConfig | QueryStatus | EnumerateDependents | Start | Stop | PauseContinue | Interrogate | UserDefinedControl
    }

    /// <summary>
    /// Only the single values Service passes to CreateService are defined in this and the next two
    /// enums.
    /// </summary>
    public enum ServiceType : uint
    {
        Win32OwnProcess = 0x00000010
    }

    public enum ServiceStartType : uint
    {
        DemandStart = 0x00000003
    }

    public enum ServiceError : uint
    {
        Normal = 0x00000001
    }

    /// <summary>
    /// The control code Remove sends to stop the service.
    /// </summary>
    public enum ServiceControl : uint
    {
        Stop = 0x00000001
    }

    /// <summary>
    /// Values of dwCurrentState; Remove compares only with Stopped.
    /// </summary>
    public enum ServiceState : uint
    {
        Stopped = 0x00000001,
        StartPending = 0x00000002,
        StopPending = 0x00000003,
        Running = 0x00000004,
        ContinuePending = 0x00000005,
        PausePending = 0x00000006,
        Paused = 0x00000007
    }

    /// <summary>
    /// Info levels for ChangeServiceConfig2, each paired with the matching struct overload below.
    /// </summary>
    public enum ServiceConfigType : uint
    {
        Description = 1,
        SidInfo = 5
    }

    public enum ServiceSidType : uint
    {
        Unrestricted = 1
    }

    /// <summary>
    /// A class rather than a struct, so it is passed as a pointer. The [Out] parameters copy the
    /// native fields back into the same object, which is how Remove sees dwCurrentState change
    /// between polls. The seven 32-bit fields follow the native field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class ServiceStatus
    {
        public ServiceType dwServiceType;
        public ServiceState dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    /// <summary>
    /// The string field marshals as a pointer to a UTF-16 string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ServiceDescription
    {
        public string lpDescription;
    }

    /// <summary>
    /// Holds one 32-bit value, the SID type that Add sets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceSidInfo
    {
        public ServiceSidType dwServiceSidType;
    }

    /// <summary>
    /// Codes that Remove treats as outcomes rather than failures: the service is missing, the
    /// service is already stopped, or it is already marked for deletion.
    /// </summary>
    public const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    public const int ERROR_SERVICE_NOT_ACTIVE = 1062;
    public const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenSCManager(string? machineName, string? databaseName, ScmAccessRights desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ServiceAccessRights dwDesiredAccess);

    /// <summary>
    /// lpDependencies is passed as a plain string, so the caller embeds the NUL separators itself;
    /// lpdwTagId is left as IntPtr.Zero.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, ServiceAccessRights dwDesiredAccess, ServiceType dwServiceType, ServiceStartType dwStartType, ServiceError dwErrorControl, string lpBinaryPathName, string? lpLoadOrderGroup, IntPtr lpdwTagId, string? lpDependencies, string? lpServiceStartName, string? lpPassword);

    /// <summary>
    /// With dwNumServiceArgs 0, null is passed for the argument vector.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool StartService(IntPtr hService, int dwNumServiceArgs, string[]? lpServiceArgVectors);

    /// <summary>
    /// No strings cross this call, so no CharSet or W entry point is needed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool ControlService(IntPtr hService, ServiceControl dwControl, [Out] ServiceStatus lpServiceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool QueryServiceStatus(IntPtr hService, [Out] ServiceStatus lpServiceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DeleteService(IntPtr hService);

    /// <summary>
    /// Two overloads share the one native entry point, each typed for one info struct; ref passes
    /// the struct's address, and dwInfoLevel must name the matching type.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfig2(IntPtr hService, ServiceConfigType dwInfoLevel, ref ServiceDescription lpInfo);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfig2(IntPtr hService, ServiceConfigType dwInfoLevel, ref ServiceSidInfo lpInfo);

    /// <summary>
    /// Closes handles from OpenSCManager, OpenService and CreateService alike.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseServiceHandle(IntPtr hSCObject);
}
