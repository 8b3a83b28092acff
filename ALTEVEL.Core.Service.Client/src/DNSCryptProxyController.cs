using System.Diagnostics;
using System.ServiceProcess;
using NLog;

namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// Controls the dnscrypt-proxy Windows service through dnscrypt-proxy's own -service commands.
/// Each method returns the command's exit code (0 is success).
/// </summary>
public static class DNSCryptProxyController
{
    private const string ServiceName = "dnscrypt-proxy";

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public static bool IsServiceActive()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            // The service is not installed.
            return false;
        }
    }

    /// <summary>
    /// Installs the service with the settings in tomlPath and starts it. If it is already installed
    /// (only stopped), it is only started: -service install fails on an installed service.
    /// </summary>
    public static async Task<int> StartService(string exePath, string tomlPath)
    {
        if (!IsServiceInstalled())
        {
            var exitCode = await RunAsync(exePath, "-config", tomlPath, "-service", "install").ConfigureAwait(false);
            if (exitCode != 0) return exitCode;
        }
        return await RunAsync(exePath, "-service", "start").ConfigureAwait(false);
    }

    private static bool IsServiceInstalled()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            _ = sc.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public static Task<int> StopService(string exePath) => RunAsync(exePath, "-service", "stop");

    public static Task<int> RestartService(string exePath) => RunAsync(exePath, "-service", "restart");

    public static Task<int> UninstallService(string exePath) => RunAsync(exePath, "-service", "uninstall");

    private static async Task<int> RunAsync(string exePath, params string[] args)
    {
        var startInfo = new ProcessStartInfo(exePath, args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Failed to start {exePath}");
        await process.WaitForExitAsync().ConfigureAwait(false);
        logger.Info("dnscrypt-proxy {0} exit code:{1}", string.Join(' ', args), process.ExitCode);
        return process.ExitCode;
    }
}
