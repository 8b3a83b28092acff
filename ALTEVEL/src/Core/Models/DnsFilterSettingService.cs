/*
 * Keeps the DNS filter's state as read-only reactive properties, each fed from a private settable
 * one. A .dohkey file is read into PreInitDohKey, then InitDohKeyAsync initialises it with the
 * system NOC, stages the proxy files in a temp folder, and writes the secret and config.json to
 * the shared dnsfilter folder. ApplyDnsFilterAsync then asks the service to start dnscrypt-proxy
 * from those files, so it depends on a successful init having staged them. RefreshStatusAsync
 * reads config.json, asks the service over the status pipe and maps the answer. Starts, fixes with
 * a matching status, and each monitoring pass end in that refresh, and a semaphore keeps refreshes
 * from overlapping.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text;
using System.Text.Json;
using System.Web;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Properties;
using ALTEVEL.Core.Service.Client;
using NLog;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The DNS filter's settings and status. The status is the service's DoH status (pipe
    /// vclt_dnsfilter_ipc) mapped for the home screen; the key's files are written to the folder
    /// the service reads (%ProgramData%\V-Client\dnsfilter).
    /// </summary>
    public class DnsFilterSettingService
    {
        private static readonly Logger logger = LogManager.GetLogger("dnsfilteringLogger");
        /// <summary>
        /// Time between background polls; each poll asks for the service's last result with a 3 s
        /// timeout rather than a fresh check.
        /// </summary>
        private const int MonitoringIntervalMs = 20 * 1000;

        /// <summary>
        /// The folder the service reads config.json, .secret and the proxy files from.
        /// </summary>
        public static readonly string DnsFilterDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "V-Client", "dnsfilter");

        /// <summary>
        /// dnscrypt-proxy is expected beside the client's own binaries; this path goes to the
        /// service in both start and fix requests.
        /// </summary>
        private static readonly string dnscryptProxyExePath = Path.Combine(AppContext.BaseDirectory, "dnscrypt-proxy", "dnscrypt-proxy.exe");

        private readonly IPlatformInfo platform;
        private readonly NotifyService notify;
        /// <summary>
        /// Under the client's temp path; it holds the proxy's toml, forwarding rules and the key's
        /// certificate and private key between InitDohKeyAsync and ApplyDnsFilterAsync.
        /// </summary>
        private readonly string stagingDirectory;
        /// <summary>
        /// Stays NotSet until the first refresh.
        /// </summary>
        private readonly ReactivePropertySlim<DohStatus> dnsFilteringStatus = new(DohStatus.NotSet);
        private readonly ReactivePropertySlim<bool> isUnderAg = new(false);
        private readonly ReactivePropertySlim<string> agIp = new(string.Empty);
        private readonly ReactivePropertySlim<bool> hasAnyDnsFilteringData = new(false);
        private readonly ReactivePropertySlim<DohKey?> preInitDohKey = new();
        private readonly ReactivePropertySlim<bool> isLoadDohKeySuccess = new(false);
        private readonly ReactivePropertySlim<bool> isInitDohKeySuccess = new(false);
        /// <summary>
        /// A single permit, so a refresh from the UI and one from the monitoring loop run one after
        /// the other and never interleave their writes to the status properties.
        /// </summary>
        private readonly SemaphoreSlim refreshLock = new(1, 1);
        /// <summary>
        /// Set once by StartDohStatusMonitoringAsync; the ??= there keeps a second call from
        /// starting a second loop.
        /// </summary>
        private Task? monitoring;

        public ReadOnlyReactivePropertySlim<DohStatus> DnsFilteringStatus { get; }

        /// <summary>
        /// The service reports this PC under the AG.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsUnderAg { get; }

        /// <summary>
        /// Under the AG, the DNS server the PC uses (the AG); otherwise empty.
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> AgIp { get; }

        /// <summary>
        /// A DNS filter setting (config.json) exists.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> HasAnyDnsFilteringData { get; }

        /// <summary>
        /// Filtering is in force, by this PC or through the AG.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsAppliedDnsFiltering { get; }

        /// <summary>
        /// The text for the current status; empty when there is nothing to tell.
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> DohErrorMessage { get; }

        public ReadOnlyReactivePropertySlim<DohKey?> PreInitDohKey { get; }
        public ReadOnlyReactivePropertySlim<bool> IsLoadDohKeySuccess { get; }
        public ReadOnlyReactivePropertySlim<bool> IsInitDohKeySuccess { get; }

        public DnsFilterSettingService(IDataPath dataPath, IPlatformInfo platform, NotifyService notify)
        {
            this.platform = platform;
            this.notify = notify;
            stagingDirectory = Path.Combine(dataPath.TempPath, "dnsfilter");
            // Only this class can set values; callers see read-only views.
            DnsFilteringStatus = dnsFilteringStatus.ToReadOnlyReactivePropertySlim();
            IsUnderAg = isUnderAg.ToReadOnlyReactivePropertySlim();
            AgIp = agIp.ToReadOnlyReactivePropertySlim(string.Empty);
            HasAnyDnsFilteringData = hasAnyDnsFilteringData.ToReadOnlyReactivePropertySlim();
            // True for Running (this PC) and AgDoh (through the AG); an Error or Query under the
            // AG stays false, because Map leaves those statuses as they are.
            IsAppliedDnsFiltering = dnsFilteringStatus.Select(x => x is DohStatus.Running or DohStatus.AgDoh).ToReadOnlyReactivePropertySlim();
            DohErrorMessage = dnsFilteringStatus.Select(GetMessage).ToReadOnlyReactivePropertySlim(string.Empty);
            PreInitDohKey = preInitDohKey.ToReadOnlyReactivePropertySlim();
            IsLoadDohKeySuccess = isLoadDohKeySuccess.ToReadOnlyReactivePropertySlim();
            IsInitDohKeySuccess = isInitDohKeySuccess.ToReadOnlyReactivePropertySlim();
        }

        /// <summary>
        /// Reads a .dohkey file into PreInitDohKey.
        /// </summary>
        public bool LoadDohKeyFile(FileInfo file)
        {
            try
            {
                // Any failure in reading or parsing the key lands in the catch, which clears
                // PreInitDohKey so a key from an earlier file is not left behind.
                preInitDohKey.Value = DohKey.LoadFromZipFile(file.FullName);
                isLoadDohKeySuccess.Value = true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "DoH key could not be read. file:" + file.FullName);
                preInitDohKey.Value = null;
                isLoadDohKeySuccess.Value = false;
            }
            return isLoadDohKeySuccess.Value;
        }

        /// <summary>
        /// The key's init request to its system NOC with the secret. On success the NOC's proxy
        /// files are staged for ApplyDnsFilterAsync, and the secret and config.json are written
        /// where the service reads them.
        /// </summary>
        public async Task InitDohKeyAsync(DohKey key, string secret)
        {
            // Reset first, so a refused or failed attempt leaves false even after an earlier
            // success.
            isInitDohKeySuccess.Value = false;
            try
            {
                var response = await DohKeyInitConnection.GetAsync(key, key.SystemNocAddress, key.SystemNocPrimaryPort, secret, CreateData(), Utils.GetProductUuid());
                // On a refusal nothing is written; the user sees the NOC's message, or the generic
                // text when that message is empty.
                if (response.HasError)
                {
                    logger.Warn($"DoH key init refused. code:{response.NocErrCode} message:{response.NocMessage}");
                    notify.NotifyError(response.NocMessage.Length > 0 ? response.NocMessage : Resources.err_dohkey_init_failed);
                    return;
                }

                // Each field present in the reply is URL-decoded into its file; a missing field
                // leaves any file from an earlier init in place.
                Directory.CreateDirectory(stagingDirectory);
                WriteDecoded(response.Data, "toml", Path.Combine(stagingDirectory, "dnscrypt-proxy.toml"));
                WriteDecoded(response.Data, "forwarding_rules", Path.Combine(stagingDirectory, "forwarding-rules.txt"));
                // The certificate and key files are named after the DohId, e.g. id 12 gives 12.crt
                // and 12.key.
                WriteDecoded(response.Data, "crt", Path.Combine(stagingDirectory, key.DohId + ".crt"));
                WriteDecoded(response.Data, "key", Path.Combine(stagingDirectory, key.DohId + ".key"));

                Directory.CreateDirectory(DnsFilterDirectory);
                // The secret is encrypted with a key derived from the DohUuid. ParseExact with "D"
                // throws for a UUID not in the hyphenated 8-4-4-4-12 form, and that lands in the
                // catch after the proxy files are already staged.
                new DohSecret(secret).EncryptWriteFile(Path.Combine(DnsFilterDirectory, ".secret"), Guid.ParseExact(key.DohUuid, "D"));
                // LastUpdated falls back to the current time when last_updated is missing or
                // cannot be parsed.
                var config = new DnsFilterConfig
                {
                    TenantName = key.TenantName ?? string.Empty,
                    DohId = key.DohId,
                    IsOldVersion = false,
                    UseDnsFilter = true,
                    LastUpdated = DateTimeOffset.TryParse(response.Data.GetValueOrDefault("last_updated"), out var updated) ? updated : DateTimeOffset.Now,
                    EntryPointAddress = response.Data.GetValueOrDefault("entrypoint_address"),
                };
                // A config.json with UseDnsFilter true is what lets RefreshStatusAsync query the
                // service at all.
                await File.WriteAllTextAsync(Path.Combine(DnsFilterDirectory, "config.json"), JsonSerializer.Serialize(config));
                // Set only after every file is written. An exception anywhere above leaves it
                // false and shows the user the exception's message.
                isInitDohKeySuccess.Value = true;
                logger.Info($"DoH key initialised. tenant:{key.TenantName} id:{key.DohId}");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "DoH key init failed.");
                notify.NotifyError(Resources.err_dohkey_init_failed + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Starts dnscrypt-proxy through the service with the staged files and the key file, then
        /// takes a fresh status.
        /// </summary>
        public async Task ApplyDnsFilterAsync(string path)
        {
            try
            {
                // A failure of the request itself is only logged; the result shows up in the
                // status taken afterwards.
                var result = await new DoHClientStartRequest(stagingDirectory, DnsFilterDirectory, dnscryptProxyExePath, path).RequestAsync<ActionResult>();
                logger.Info($"DoH start requested. code:{result.ResultCode} message:{result.Message}");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "DoH start request failed.");
            }
            // A fresh check with the 15 s timeout, whatever the request's outcome.
            await RefreshStatusAsync(true);
        }

        /// <summary>
        /// Takes a fresh status now, then polls the service's last status in the background.
        /// </summary>
        public async Task StartDohStatusMonitoringAsync()
        {
            // This first refresh is awaited, so the caller has a status before the loop starts.
            // The loop has no exit condition and waits 20 s before each poll.
            await RefreshStatusAsync(true);
            monitoring ??= Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(MonitoringIntervalMs).ConfigureAwait(false);
                    await RefreshStatusAsync(false).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// The fix request that matches the status (Error: DNS setting, Query: the DoH service),
        /// then a fresh status. Other statuses have no fix.
        /// </summary>
        public async Task FixDnsFilteringErrorAsync(DohStatus status)
        {
            // These are the two statuses whose GetMessage text asks the user to repair.
            DohErrorStatus errorStatus;
            switch (status)
            {
                case DohStatus.Error:
                    errorStatus = DohErrorStatus.InvalidDns;
                    break;
                case DohStatus.Query:
                    errorStatus = DohErrorStatus.DohServiceStop;
                    break;
                default:
                    logger.Info($"No fix for DoH status {status}.");
                    return;
            }

            try
            {
                // The fix's name goes to the service as text (InvalidDns or DohServiceStop), along
                // with the same folders and executable as a start.
                var result = await new DohErrorFixRequest(stagingDirectory, DnsFilterDirectory, dnscryptProxyExePath, errorStatus.ToString()).RequestAsync<ActionResult>();
                logger.Info($"DoH fix requested. status:{errorStatus} code:{result.ResultCode} message:{result.Message}");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "DoH fix request failed.");
            }
            await RefreshStatusAsync(true);
        }

        /// <summary>
        /// NotSet without a config.json that uses the filter; BackendUnavailable when the service
        /// does not answer; otherwise the service's status mapped for the home screen.
        /// </summary>
        public async Task RefreshStatusAsync(bool refresh)
        {
            // Because of ConfigureAwait(false), the properties may be set off the UI thread.
            await refreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var configPath = Path.Combine(DnsFilterDirectory, "config.json");
                // This tracks only whether the file exists; a file that exists but cannot be
                // parsed still counts.
                hasAnyDnsFilteringData.Value = File.Exists(configPath);
                // ReadConfig returns the default struct for a missing or unreadable file. Its
                // UseDnsFilter is false, so both cases give NotSet without asking the service.
                if (!ReadConfig(configPath).UseDnsFilter)
                {
                    isUnderAg.Value = false;
                    agIp.Value = string.Empty;
                    dnsFilteringStatus.Value = DohStatus.NotSet;
                    return;
                }

                // A fresh check gets 15 s and a last-result query 3 s. A null answer (timeout, no
                // pipe, or no status line) becomes BackendUnavailable.
                var answer = await DohStatusPipeClient.RequestAsync(refresh, refresh ? 15000 : 3000).ConfigureAwait(false);
                isUnderAg.Value = answer?.IsUnderAg ?? false;
                // The AG address comes from this machine's own DNS setting, and is read only when
                // the service reports the PC under the AG.
                agIp.Value = isUnderAg.Value ? GetDnsServerAddress() : string.Empty;
                // For example, "Active" not under the AG gives Running, "Active" under the AG
                // gives AgDoh, and "InvalidNic" under the AG stays Error.
                dnsFilteringStatus.Value = answer is null
                    ? DohStatus.BackendUnavailable
                    : DohStatusPipeClient.Map(answer.Value.Status, answer.Value.IsUnderAg);
            }
            finally
            {
                refreshLock.Release();
            }
        }

        private static DnsFilterConfig ReadConfig(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<DnsFilterConfig>(File.ReadAllText(path));
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "config.json could not be read.");
            }
            // The default struct has UseDnsFilter false and its other fields zero or null.
            return default;
        }

        private static void WriteDecoded(IReadOnlyDictionary<string, string> data, string name, string path)
        {
            if (data.TryGetValue(name, out var text))
            {
                // HttpUtility.UrlDecode also turns '+' into a space, so a literal plus in the
                // NOC's values has to arrive as %2B.
                File.WriteAllText(path, HttpUtility.UrlDecode(text));
            }
        }

        /// <summary>
        /// The DNS server of the active network (under the AG, the AG itself).
        /// </summary>
        private static string GetDnsServerAddress()
        {
            // Takes the first IPv4, non-loopback DNS address found across all up, non-loopback
            // interfaces, in the order they are listed; returns "" when there is none.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(x => x.GetIPProperties().DnsAddresses)
                .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x))
                ?.ToString() ?? string.Empty;
        }

        private string CreateData()
        {
            // Comma-joined key=value pairs, not escaped here, unlike the fields
            // DohKeyInitConnection appends; localip is "unknown" when no local address is known.
            return new StringBuilder("proc=Init")
                .Append(",client_ver=").Append(platform.ClientVersion)
                .Append(",localip=").Append(NetworkEnv.LocalAddress?.ToString() ?? "unknown")
                .Append(",os_name=").Append(platform.OsName)
                .Append(",os_ver=").Append(platform.OsVersion)
                .Append(",domain=").Append(Environment.UserDomainName)
                .Append(",hostname=").Append(Environment.MachineName)
                .Append(",username=").Append(Environment.UserName)
                .ToString();
        }

        /// <summary>
        /// Only statuses the user can act on or should be told of get a text. Running, AgDoh and
        /// NotSet give "", so DohErrorMessage is empty for them.
        /// </summary>
        private static string GetMessage(DohStatus status) => status switch
        {
            DohStatus.Error => "DNS の設定が正しくありません。修復してください。",
            DohStatus.Query => "DNS フィルタのサービスが停止しています。修復してください。",
            DohStatus.BackendUnavailable => "サービスから DNS フィルタの状態を取得できません。",
            DohStatus.Off => "DNS フィルタリングは停止しています。",
            _ => string.Empty,
        };
    }
}
