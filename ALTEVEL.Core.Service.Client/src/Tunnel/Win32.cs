/*
 * P/Invoke declarations for the Windows service control manager, with enums that carry only the
 * values this program passes. String-taking calls bind the W entry points with Unicode
 * marshalling. SetLastError lets callers read the failure code with Marshal.GetLastWin32Error
 * right after a false or zero return. OpenService takes a reference to a character rather than a
 * string and pins it, so the native side reads the caller's own characters.
 */
using System.Runtime.InteropServices;

namespace Tunnel;

/// <summary>
/// Service control manager calls (advapi32.dll).
/// </summary>
public static class Win32
{
    [Flags]
    public enum ScmAccessRights : uint
    {
        AllAccess = 0xF003F, // SC_MANAGER_ALL_ACCESS
    }

    [Flags]
    public enum ServiceAccessRights : uint
    {
        AllAccess = 0xF01FF, // SERVICE_ALL_ACCESS
    }

    /// <summary>
    /// These enums hold just the single values callers use. Their uint base keeps each one the
    /// 32-bit DWORD the API expects.
    /// </summary>
    public enum ServiceControl : uint
    {
        Stop = 0x00000001,
    }

    public enum ServiceState : uint
    {
        Stopped = 0x00000001,
    }

    public enum ServiceType : uint
    {
        Win32OwnProcess = 0x00000010,
    }

    public enum ServiceStartType : uint
    {
        DemandStart = 0x00000003,
    }

    public enum ServiceError : uint
    {
        Normal = 0x00000001,
    }

    public enum ServiceConfigType : uint
    {
        Description = 1,
        SidInfo = 5,
    }

    public enum ServiceSidType : uint
    {
        Unrestricted = 1,
    }

    /// <summary>
    /// SERVICE_STATUS. A class, so the call writes back into it even when passed by value, as
    /// dwCurrentState is read after the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class ServiceStatus
    {
        /// <summary>
        /// Field order and sizes mirror SERVICE_STATUS: seven 32-bit values, 28 bytes in all.
        /// </summary>
        public uint dwServiceType;
        /// <summary>
        /// An enum over uint, so it takes the same 4 bytes as the DWORD it stands in for.
        /// </summary>
        public ServiceState dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ServiceDescription
    {
        /// <summary>
        /// With CharSet.Unicode this marshals as a pointer to a UTF-16 copy of the text, matching
        /// SERVICE_DESCRIPTION's single LPWSTR field.
        /// </summary>
        public string lpDescription;
    }

    /// <summary>
    /// Null machine and database names open the default database on the local machine.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenSCManager(string? machineName, string? databaseName, ScmAccessRights dwDesiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", ExactSpelling = true, SetLastError = true)]
    private static extern unsafe IntPtr OpenServiceW(IntPtr hSCManager, char* lpServiceName, ServiceAccessRights dwDesiredAccess);

    /// <summary>
    /// serviceName is the first char of a NUL-terminated string.
    /// </summary>
    public static unsafe IntPtr OpenService(IntPtr hSCManager, in char serviceName, ServiceAccessRights dwDesiredAccess)
    {
        // fixed pins the referenced character, so the pointer stays valid for the call and no copy
        // is made.
        fixed (char* name = &serviceName)
        {
            return OpenServiceW(hSCManager, name, dwDesiredAccess);
        }
    }

    /// <summary>
    /// A null lpDependencies passes no list. A given list must already hold its inner NUL
    /// separators.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
        ServiceAccessRights dwDesiredAccess, ServiceType dwServiceType, ServiceStartType dwStartType,
        ServiceError dwErrorControl, string lpBinaryPathName, string? lpLoadOrderGroup, IntPtr lpdwTagId,
        string? lpDependencies, string? lpServiceStartName, string? lpPassword);

    /// <summary>
    /// Two overloads bind the same entry point, and dwInfoLevel must match the ref argument:
    /// SidInfo goes with a ServiceSidType, Description with a ServiceDescription.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ChangeServiceConfig2(IntPtr hService, ServiceConfigType dwInfoLevel, ref ServiceSidType lpInfo);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ChangeServiceConfig2(IntPtr hService, ServiceConfigType dwInfoLevel, ref ServiceDescription lpInfo);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool StartService(IntPtr hService, int dwNumServiceArgs, string[]? lpServiceArgVectors);

    /// <summary>
    /// ControlService and QueryServiceStatus fill the passed ServiceStatus in place.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ControlService(IntPtr hService, ServiceControl dwControl, [In, Out] ServiceStatus lpServiceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool QueryServiceStatus(IntPtr hService, [In, Out] ServiceStatus lpServiceStatus);

    /// <summary>
    /// Only marks the service for deletion. It disappears once it has stopped and all its handles
    /// are closed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteService(IntPtr hService);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseServiceHandle(IntPtr hSCObject);
}
