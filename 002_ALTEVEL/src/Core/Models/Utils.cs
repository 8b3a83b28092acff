using System.Management;
using NLog;

namespace ALTEVEL.Core.Models
{
    public static class Utils
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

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
    }
}
