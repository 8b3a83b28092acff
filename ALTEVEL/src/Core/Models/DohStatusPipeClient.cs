using System.IO.Pipes;
using ALTEVEL.Core.Enums;
using NLog;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The client of the service's DoH status pipe (vclt_dnsfilter_ipc).
    /// One exchange per connection: the client writes True (check again) or False (last result),
    /// the service answers with its status line and its under-AG line.
    /// </summary>
    public static class DohStatusPipeClient
    {
        public const string PipeName = "vclt_dnsfilter_ipc";
        private static readonly Logger logger = LogManager.GetLogger("dnsfilteringLogger");

        /// <summary>
        /// The service's two lines, or null when the service does not answer in time.
        /// </summary>
        public static async Task<(string Status, bool IsUnderAg)?> RequestAsync(bool refresh, int timeoutMs)
        {
            try
            {
                using var cts = new CancellationTokenSource(timeoutMs);
                await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(cts.Token).ConfigureAwait(false);

                await using (var writer = new StreamWriter(pipe, leaveOpen: true))
                {
                    await writer.WriteLineAsync(refresh.ToString()).ConfigureAwait(false);
                    await writer.FlushAsync().ConfigureAwait(false);
                }

                using var reader = new StreamReader(pipe, leaveOpen: true);
                var status = await reader.ReadLineAsync(cts.Token).ConfigureAwait(false);
                var underAg = await reader.ReadLineAsync(cts.Token).ConfigureAwait(false);
                if (status is null)
                {
                    return null;
                }
                return (status, bool.TryParse(underAg, out var isUnderAg) && isUnderAg);
            }
            catch (Exception ex)
            {
                logger.Warn($"DoH status pipe did not answer. {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The home-screen value for the service's status line.
        /// </summary>
        public static DohStatus Map(string serviceStatus, bool isUnderAg)
        {
            var status = !Enum.TryParse(serviceStatus, out DohStatus parsed) ? DohStatus.Off : parsed switch
            {
                DohStatus.Active or DohStatus.Ready => DohStatus.Running,
                DohStatus.DnsSettingInvalid or DohStatus.InvalidRemoteAddress or DohStatus.InvalidNic => DohStatus.Error,
                DohStatus.FeatureDisabled or DohStatus.ServiceUnavailable or DohStatus.NotConnected or DohStatus.OutOfService => DohStatus.Query,
                _ => DohStatus.Off,
            };
            // Under AG an error or a query stays as it is, so that the home screen shows it.
            return isUnderAg && status is not (DohStatus.Error or DohStatus.Query) ? DohStatus.AgDoh : status;
        }
    }
}
