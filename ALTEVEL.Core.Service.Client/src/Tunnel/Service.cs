/*
 * Runs and removes per-tunnel Windows services. Run hands a configuration file path to the native
 * tunnel library entry point. GetAdapter looks up the driver adapter named after the config file's
 * base name and rewraps Win32 failures as InvalidOperationException. Remove builds the service
 * name from a fixed prefix plus that same base name. It then opens the service control manager and
 * the service, requests a stop, optionally waits, deletes the service, and closes both handles in
 * reverse order.
 */
using Microsoft.Win32.SafeHandles;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace Tunnel;

[SupportedOSPlatform("windows10.0.17763")]
public static partial class Service
{
    private static readonly string LongName = "WireGuardTunnelService";
    private static readonly string Description = "WireGuard tunnel created by Verona Client";
    /// <summary>
    /// Service names are this prefix followed by the config base name, so office.conf maps to the
    /// prefix plus office.
    /// </summary>
    private static readonly string shortNameHead = "WireGuardTunnel$";
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    public static extern bool Run([MarshalAs(UnmanagedType.LPWStr)] string configFile);

    public static Driver.AdapterHandle GetAdapter(string configFile)
    {
        try
        {
            return Driver.GetAdapter(Path.GetFileNameWithoutExtension(configFile));
        }
        catch (Win32Exception win32Exception)
        {
            _logger.Debug(win32Exception, "Failed to create adapter.");
            throw new InvalidOperationException("Failed to create adapter.", win32Exception);
        }
    }

    public static void Remove(ReadOnlySpan<char> configFile, bool waitForStop)
    {
        ReadOnlySpan<char> tunnelName = Path.GetFileNameWithoutExtension(configFile);
        // Sized one char past prefix plus name, leaving room for a terminating character after the
        // name.
        Span<char> shortName = stackalloc char[shortNameHead.Length + tunnelName.Length + 1];
        shortNameHead.CopyTo(shortName);
        tunnelName.CopyTo(shortName[shortNameHead.Length..]);

        IntPtr scm = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
        if (scm == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        try
        {
            // A service that cannot be opened ends the call quietly, so removing a tunnel that has
            // no service is a no-op.
            IntPtr service = Win32.OpenService(scm, in shortName.GetPinnableReference(), Win32.ServiceAccessRights.AllAccess);
            if (service == IntPtr.Zero)
            {
                Win32.CloseServiceHandle(service);
                return;
            }
            try
            {
                Win32.ServiceStatus serviceStatus = new();
                Win32.ControlService(service, Win32.ServiceControl.Stop, serviceStatus);
                // Polls at most 180 times with a one-second sleep, about three minutes. It exits
                // early once the state is Stopped or the status query fails, and it skips waiting
                // entirely when waitForStop is false; deletion follows in every case.
                for (int i = 0; waitForStop && i < 180 && Win32.QueryServiceStatus(service, serviceStatus) && serviceStatus.dwCurrentState != Win32.ServiceState.Stopped; i++)
                {
                    Thread.Sleep(1000);
                }
                if (!Win32.DeleteService(service))
                {
                    int lastWin32Error = Marshal.GetLastWin32Error();
                    // Error 1072 is tolerated, and every other failure code is thrown.
                    if (lastWin32Error != 1072)
                    {
                        throw new Win32Exception(lastWin32Error);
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
