/*
 * Installs a WireGuard tunnel as a Windows service. It derives the service names and command line
 * from the config file and removes any old service. It then creates, configures and starts the new
 * one and, if ephemeral, marks it for deletion. The nested try/finally closes the service and
 * manager handles on every path. Each failed Win32 call throws a Win32Exception from its last
 * error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Tunnel;

public static partial class Service
{
    /// <summary>
    /// Registers and starts the service WireGuardTunnel$&lt;name&gt;, which runs this program as
    /// "/wgservice &lt;config&gt; &lt;uiPid&gt;", and returns its name. A service with the same
    /// name is removed first. If ephemeral, the service is marked for deletion right after it
    /// starts, so it goes away when it stops.
    /// </summary>
    public static string Add(string configFile, bool ephemeral, int uiPid)
    {
        // For a config file office.conf the tunnel name is office, and the service name is
        // shortNameHead followed by office.
        var tunnelName = Path.GetFileNameWithoutExtension(configFile);
        var shortName = shortNameHead + tunnelName;
        var longName = $"{LongName}: {tunnelName}";
        // The executable and config paths are quoted, so a path with spaces stays a single
        // argument.
        var pathAndArgs = $"\"{Environment.ProcessPath}\" /wgservice \"{configFile}\" {uiPid}";

        // CreateService fails when the name is already taken, so the old service must be removed
        // first.
        Remove(configFile, true);

        IntPtr scm = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
        if (scm == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        try
        {
            // The dependency list holds NUL-terminated names, and the marshaller adds the final
            // NUL. The service therefore starts only after Nsi and TcpIp.
            IntPtr service = Win32.CreateService(scm, shortName, longName, Win32.ServiceAccessRights.AllAccess,
                Win32.ServiceType.Win32OwnProcess, Win32.ServiceStartType.DemandStart, Win32.ServiceError.Normal,
                pathAndArgs, null, IntPtr.Zero, "Nsi\0TcpIp\0", null, null);
            if (service == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                var sidType = Win32.ServiceSidType.Unrestricted;
                if (!Win32.ChangeServiceConfig2(service, Win32.ServiceConfigType.SidInfo, ref sidType))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                var description = new Win32.ServiceDescription { lpDescription = Description };
                if (!Win32.ChangeServiceConfig2(service, Win32.ServiceConfigType.Description, ref description))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                if (!Win32.StartService(service, 0, null))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // DeleteService only marks the service, and it must come after StartService. The
                // manager removes the service once it has stopped and its handles are closed.
                if (ephemeral && !Win32.DeleteService(service))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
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
        _logger.Info("WireGuard tunnel service added. {0}", shortName);
        return shortName;
    }
}
