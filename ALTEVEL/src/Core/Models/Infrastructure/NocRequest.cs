using System.Text;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models.Entity;
using NLog;

namespace ALTEVEL.Core.Models.Infrastructure
{
    /// <summary>
    /// The reply of the NOC: KConfig text. An "error_code" names a NocErrorCode (another name is
    /// Unknown); "message" is the text to show.
    /// </summary>
    public class NocResponse
    {
        public IReadOnlyDictionary<string, string> Data { get; }
        public NocErrorCode NocErrCode { get; }
        public string NocMessage { get; }
        public bool HasError => NocErrCode != NocErrorCode.None;

        public NocResponse(IReadOnlyDictionary<string, string> data)
        {
            Data = data;
            NocMessage = data.GetValueOrDefault("message", string.Empty);
            var code = data.GetValueOrDefault("error_code", string.Empty);
            var name = Enum.GetNames<NocErrorCode>().FirstOrDefault(n => n.Equals(code, StringComparison.OrdinalIgnoreCase));
            NocErrCode = code.Length == 0 ? NocErrorCode.None
                : name is null ? NocErrorCode.Unknown : Enum.Parse<NocErrorCode>(name);
        }
    }

    /// <summary>
    /// One request to a NOC (or the portal): HTTPS POST of the comma-separated "key=value" body,
    /// standard certificate validation. A status other than success throws HttpRequestException.
    /// </summary>
    public static class NocRequest
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient client = new();

        /// <summary>
        /// Posts to the system NOC at host: the port that answered last first, then the other one.
        /// The port that answers is recorded in noc; when none answers, the last failure is thrown.
        /// </summary>
        public static async Task<NocResponse> PostAsync(string host, SystemNocSetting noc, string body)
        {
            var secondaryFirst = noc.SuccessPort == noc.SecondaryPort;
            Exception? lastError = null;
            foreach (var secondary in !noc.HasNocSecondaryPort ? new[] { false } : new[] { secondaryFirst, !secondaryFirst })
            {
                try
                {
                    var reply = await PostAsync(host, noc.Port(secondary), body).ConfigureAwait(false);
                    noc.Success(secondary);
                    return reply;
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
                {
                    logger.Warn(ex, "NOC request failed. host:{0} port:{1}", host, noc.Port(secondary));
                    lastError = ex;
                }
            }
            throw lastError!;
        }

        public static Task<NocResponse> PostAsync(string host, int port, string body, CancellationToken cancellationToken = default)
        {
            return PostAsync(new UriBuilder(Uri.UriSchemeHttps, host, port).Uri, body, cancellationToken);
        }

        public static async Task<NocResponse> PostAsync(Uri uri, string body, CancellationToken cancellationToken = default)
        {
            using var content = new StringContent(body, Encoding.UTF8, "text/plain");
            using var response = await client.PostAsync(uri, content, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new NocResponse(RasConfig.ParseKConfigText(text));
        }
    }
}
