/*
 * Runs a connection diagnosis of seven checks and publishes each result through its own read-only
 * reactive property. DiagAsync clears every result, then runs the checks one after another,
 * setting each property as its check finishes so observers see progress. Total combines the latest
 * of all seven and stays null while any is missing, so a reset sends it back to null until a new
 * run completes. The checks use local network interfaces, DNS, the portal client, the service's
 * status pipe and the service state.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using ALTEVEL.Core.Models.Infrastructure;
using NLog;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// Connection diagnosis. Each check goes into its own result; Total is known once all of them are.
    /// </summary>
    public class DiagService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Substrings that CheckDriver looks for in adapter descriptions.
        /// </summary>
        private static readonly string[] adapterNames = { "TAP-Windows Adapter", "Wintun Userspace Tunnel" };
        private readonly AocUserHttpClient client;
        /// <summary>
        /// The writable results stay private; the public properties below are read-only views of
        /// them.
        /// </summary>
        private readonly ReactivePropertySlim<DiagResult?> ip = new();
        private readonly ReactivePropertySlim<DiagResult?> dns = new();
        private readonly ReactivePropertySlim<DiagResult?> internet = new();
        private readonly ReactivePropertySlim<DiagResult?> aoc = new();
        private readonly ReactivePropertySlim<DiagResult?> ag = new();
        private readonly ReactivePropertySlim<DiagResult?> localService = new();
        private readonly ReactivePropertySlim<DiagResult?> driver = new();

        public ReadOnlyReactivePropertySlim<DiagResult?> IP { get; }
        public ReadOnlyReactivePropertySlim<DiagResult?> DNS { get; }
        public ReadOnlyReactivePropertySlim<DiagResult?> Internet { get; }
        public ReadOnlyReactivePropertySlim<DiagResult?> AOC { get; }
        public ReadOnlyReactivePropertySlim<DiagResult?> AG { get; }
        public ReadOnlyReactivePropertySlim<DiagResult?> LocalService { get; }
        public ReadOnlyReactivePropertySlim<DiagResult?> Driver { get; }

        /// <summary>
        /// Null until every check has a result; then passed only when all passed.
        /// </summary>
        public IObservable<DiagResult?> Total { get; }

        public DiagService(AocUserHttpClient client)
        {
            this.client = client;
            IP = ip.ToReadOnlyReactivePropertySlim();
            DNS = dns.ToReadOnlyReactivePropertySlim();
            Internet = internet.ToReadOnlyReactivePropertySlim();
            AOC = aoc.ToReadOnlyReactivePropertySlim();
            AG = ag.ToReadOnlyReactivePropertySlim();
            LocalService = localService.ToReadOnlyReactivePropertySlim();
            Driver = driver.ToReadOnlyReactivePropertySlim();
            // Once every result is present, all passing gives an empty message. If DNS and Driver
            // fail, the message is their two messages joined by a newline, and IsSuccess is false.
            Total = new[] { IP, DNS, Internet, AOC, AG, LocalService, Driver }
                .CombineLatest()
                .Select(xs => xs.Any(x => x is null)
                    ? null
                    : new DiagResult(xs.All(x => x!.IsSuccess), string.Join(Environment.NewLine, xs.Where(x => !x!.IsSuccess).Select(x => x!.Message))));
        }

        public async Task DiagAsync()
        {
            // Clearing first makes Total null for the whole run, so an old total never mixes with
            // new results.
            ResetResult();
            ip.Value = CheckIp();
            // Each check is awaited in turn, so the checks never overlap and run in the order
            // shown.
            dns.Value = await CheckDnsAsync();
            internet.Value = CheckInternet();
            aoc.Value = await CheckAocAsync();
            ag.Value = await CheckAgAsync();
            localService.Value = CheckLocalService();
            driver.Value = CheckDriver();
            logger.Info($"Diag finished. ip:{ip.Value} dns:{dns.Value} internet:{internet.Value} aoc:{aoc.Value} ag:{ag.Value} service:{localService.Value} driver:{driver.Value}");
        }

        public void ResetResult()
        {
            foreach (var x in new[] { ip, dns, internet, aoc, ag, localService, driver })
            {
                x.Value = null;
            }
        }

        /// <summary>
        /// Up, non-loopback interfaces; CheckIp and CheckInternet read only these.
        /// </summary>
        private static IEnumerable<NetworkInterface> UpInterfaces() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        private static DiagResult CheckIp()
        {
            // Only IPv4 counts, so a machine with nothing but IPv6 addresses fails this check.
            var address = UpInterfaces()
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Select(x => x.Address)
                .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x));
            // The first matching address is reported; later ones are not examined.
            return address is null
                ? new DiagResult(false, "No local IP address.")
                : new DiagResult(true, "Local IP address: " + address);
        }

        /// <summary>
        /// Resolves the portal's host name.
        /// </summary>
        private async Task<DiagResult> CheckDnsAsync()
        {
            // DnsSafeHost gives the host without IPv6 brackets, as resolution needs.
            var host = client.BaseAddress.DnsSafeHost;
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host);
                // An empty answer and a thrown resolver error both count as failure.
                return addresses.Length > 0
                    ? new DiagResult(true, $"{host}: {string.Join(", ", addresses.Select(x => x.ToString()))}")
                    : new DiagResult(false, $"{host} could not be resolved.");
            }
            catch (Exception ex)
            {
                return new DiagResult(false, $"{host} could not be resolved. {ex.Message}");
            }
        }

        /// <summary>
        /// A route out of this network: an interface with a default gateway.
        /// </summary>
        private static DiagResult CheckInternet()
        {
            var gateway = UpInterfaces()
                .SelectMany(x => x.GetIPProperties().GatewayAddresses)
                .Select(x => x.Address)
                .FirstOrDefault(x => !x.Equals(IPAddress.Any) && !x.Equals(IPAddress.IPv6Any));
            return gateway is null
                ? new DiagResult(false, "No default gateway.")
                : new DiagResult(true, "Default gateway: " + gateway);
        }

        private async Task<DiagResult> CheckAocAsync()
        {
            // Passes exactly when the portal client reports itself available.
            return await client.IsAvailableAsync()
                ? new DiagResult(true, "The portal answered.")
                : new DiagResult(false, "The portal did not answer.");
        }

        /// <summary>
        /// Asks the service's DoH status whether this PC is under the AG.
        /// </summary>
        private static async Task<DiagResult> CheckAgAsync()
        {
            var answer = await DohStatusPipeClient.RequestAsync(false, 3000);
            // Only a missing answer fails. Being outside the AG is a reported status, so it still
            // passes.
            if (answer is null)
            {
                return new DiagResult(false, "The service did not report the AG status.");
            }
            return new DiagResult(true, answer.Value.IsUnderAg ? "Under the AG." : "Not under the AG.");
        }

        private static DiagResult CheckLocalService()
        {
            return Utils.IsServiceAvailable()
                ? new DiagResult(true, "The service is running.")
                : new DiagResult(false, "The service is not running.");
        }

        private static DiagResult CheckDriver()
        {
            // Unlike the other interface checks, this one looks at every adapter whatever its
            // state, and Contains matches the names case-sensitively.
            var found = NetworkInterface.GetAllNetworkInterfaces()
                .Select(x => x.Description)
                .Where(x => adapterNames.Any(x.Contains))
                .ToList();
            // Every matching description is listed, separated by commas.
            return found.Count == 0
                ? new DiagResult(false, "No TAP/TUN adapter.")
                : new DiagResult(true, string.Join(", ", found));
        }
    }
}
