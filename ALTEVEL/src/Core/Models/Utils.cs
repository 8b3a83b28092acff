using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using NLog;

namespace ALTEVEL.Core.Models
{
    public static class Utils
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The Windows service of the client (ProcessManagerService).
        /// </summary>
        private const string ServiceName = "Service1";

        /// <summary>
        /// The product UUID of this machine (WMI Win32_ComputerSystemProduct.UUID). An empty string
        /// when it cannot be read; the error is logged.
        /// </summary>
        public static string GetProductUuid()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                using var results = searcher.Get();
                foreach (var item in results)
                {
                    using (item)
                    {
                        if (item["UUID"] is string uuid)
                        {
                            return uuid;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to get the product UUID.");
            }
            return string.Empty;
        }

        /// <summary>
        /// True while the client's Windows service is running.
        /// </summary>
        public static bool IsServiceAvailable()
        {
            try
            {
                using var service = new ServiceController(ServiceName);
                return service.Status == ServiceControllerStatus.Running;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to get the service status. name:{0}", ServiceName);
                return false;
            }
        }

        /// <summary>
        /// Runs a program without a window, waits for it to end and returns its standard output.
        /// </summary>
        public static async Task<string> ProcessStart(string file, string[]? args = null)
        {
            var startInfo = new ProcessStartInfo(file)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            foreach (var arg in args ?? [])
            {
                startInfo.ArgumentList.Add(arg);
            }
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Process not started. file:" + file);
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return output;
        }
    }
}
