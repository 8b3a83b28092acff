/*
 * Keeps a local DNS-over-HTTPS setup working on Windows by polling its state and reacting to
 * network address changes. CheckDohStatusAsync registers AddressChangedCallback, runs
 * CheckIsUnderAgAndSwitchDoh once, then loops over CheckDohAvailabilityAndMakeAction until its
 * token source is cancelled. A second call returns at once while a token source exists. Each check
 * walks through service state, the best interface, a test query to the loopback resolver,
 * established TCP connections to the entry point addresses in config.json, and the NIC's DNS
 * servers. It then may point system DNS at loopback and records the outcome in Status. The loop
 * and the event handler both read and write the shared static Status and IsUnderAg, and the
 * handler is removed when the loop ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Service.Client;
using DnsClient;
using DnsClient.Protocol;
using NLog;

namespace ALTEVEL.Win.Service
{
    /// <summary>
    /// All state is static, so there is one monitor per process; Status is the value the members
    /// read to decide which checks to skip.
    /// </summary>
    public static class DohMonitor
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Named logger used for nearly every message here; _logger is used only for the stop
        /// message in CheckDohStatusAsync.
        /// </summary>
        private static readonly Logger _dohlogger = LogManager.GetLogger("dnsfilteringLogger");
        /// <summary>
        /// Non-null while a monitoring loop is running; CheckDohStatusAsync uses it as its run-once
        /// guard and clears it in its finally block.
        /// </summary>
        private static CancellationTokenSource _tokenSource = null;
        /// <summary>
        /// Resolver aimed at the loopback address, so test queries go to whatever resolver listens
        /// there rather than the NIC's configured servers.
        /// </summary>
        private static readonly LookupClientOptions _options = new(IPAddress.Loopback);
        private static readonly LookupClient _client = new(_options);
        /// <summary>
        /// Windows service name checked by DoHServiceExists and IsDohServiceActive.
        /// </summary>
        private static readonly string _serviceName = "dnscrypt-proxy";
        /// <summary>
        /// Last decided DoH state, written by the polling loop, CheckDohAvailabilityAndMakeAction
        /// and the address-change handler.
        /// </summary>
        public static DohStatus Status { get; set; }
        /// <summary>
        /// True after the init response carried stop_doh=true; while true the loop waits 270 s
        /// between checks and system DNS is not rewritten to loopback.
        /// </summary>
        public static bool IsUnderAg { get; set; } = false;
        /// <summary>
        /// Remembers that a listed VPN adapter was up at the previous address change, so its going
        /// down is reported once.
        /// </summary>
        private static bool _hasVpnStatusChanged = false;
        /// <summary>
        /// Sent with the init request; set to an empty string once a config marked as old version
        /// is read, and it stays empty for the rest of the process.
        /// </summary>
        private static string _productUuid = Utils.GetProductUuid();

        /// <summary>
        /// Runs the monitoring loop in place, so awaiting this call lasts as long as the loop does.
        /// </summary>
        public static async Task CheckDohStatusAsync()
        {
            if (_tokenSource != null)
            {
                _dohlogger.Info("No need to run monitoring again.");
                return;
            }
            _tokenSource = new CancellationTokenSource();
            var token = _tokenSource.Token;
            var updateCounter = 0;
            // 86,400,000 ms is 24 hours; at the 270 s interval the update check fires after 320
            // iterations, at the 20 s interval after 4,320.
            var updateInterval = 86400000;
            NetworkAddressChangedEventHandler addressChangedHandler = new NetworkAddressChangedEventHandler(AddressChangedCallback);
            // Subscribed before the startup check, so address changes during that check already
            // reach the handler.
            NetworkChange.NetworkAddressChanged += addressChangedHandler;
            _dohlogger.Debug("NIC Monitor started.");
            await CheckIsUnderAgAndSwitchDoh();
            var task = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    if (updateCounter >= updateInterval)
                    {
                        _dohlogger.Info("Daily update check for DNS security status.");
                        await DnsFilterWatcher.CheckDnsFilterUpdate();
                        updateCounter = 0;
                    }

                    _dohlogger.Debug($"Start Check DoH Status. Counter:{updateCounter}");
                    // A missing service ends monitoring: Status becomes ServiceUnavailable unless
                    // it is already ReactivateRequired, and the cancel makes the next
                    // ThrowIfCancellationRequested or Task.Delay throw OperationCanceledException.
                    if (!DoHServiceExists())
                    {
                        Status = Status == DohStatus.ReactivateRequired ? Status : DohStatus.ServiceUnavailable;
                        _tokenSource.Cancel();
                    }
                    // While either of these statuses holds, no availability check runs and only
                    // the wait interval is recomputed.
                    if (Status == DohStatus.DoHTemporaryDisabledOnCloud)
                    {
                        _dohlogger.Debug($"DNS security profile has been disabled. Status check is skipped.");
                    }
                    else if (Status == DohStatus.DohServiceDownOnOtherDevice)
                    {
                        _dohlogger.Debug($"DNS security may be activated on another cleint. Status check is skipped.");
                    }
                    else
                    {
                        token.ThrowIfCancellationRequested();
                        await CheckDohAvailabilityAndMakeAction();
                    }
                    _dohlogger.Info($"DoH status check finished. Current Status:{Status}");
                    var isDohActiveAndConnected = Status == DohStatus.Active || Status == DohStatus.DohServiceDownOnOtherDevice;
                    // Example: Active, DohServiceDownOnOtherDevice or IsUnderAg waits 270,000 ms;
                    // any other state, such as DohSuspended, retries after 20,000 ms.
                    var monitoringInterval = isDohActiveAndConnected || IsUnderAg ? 270 * 1000 : 20 * 1000;
                    await Task.Delay(monitoringInterval, token).ConfigureAwait(false);
                    // The counter adds only the planned delay, not time spent in the checks, so
                    // the daily update runs somewhat later than 24 hours of wall time.
                    updateCounter += monitoringInterval;
                }
                return;
            }, token);
            try
            {
                await task;
            }
            catch (OperationCanceledException ope)
            {
                // Cancellation is the expected way the loop ends; any other exception propagates
                // to the caller after the finally block runs.
                _logger.Info("DoHサービス監視が停止しました。 " + ope.Message);
                _dohlogger.Info("NIC monitor stopped.");
                updateCounter = 0;
            }
            finally
            {
                // Also on a failure, so that a later start does not add a second handler.
                NetworkChange.NetworkAddressChanged -= addressChangedHandler;
                _tokenSource.Dispose();
                // Clearing the field lets a later CheckDohStatusAsync call start a new loop.
                _tokenSource = null;
            }
        }

        /// <summary>
        /// Sends an init request built from the DoH key files and switches local DoH off or on
        /// according to the stop_doh flag in the response. It returns early without touching
        /// IsUnderAg for the three cloud-side statuses or a missing config.json. Any failure during
        /// reading, the request or parsing lands in the outer catch, which sets IsUnderAg to false
        /// and leaves DoH as it was.
        /// </summary>
        private static async Task CheckIsUnderAgAndSwitchDoh()
        {
            try
            {
                if (Status is DohStatus.DoHTemporaryDisabledOnCloud
                    or DohStatus.DohServiceDownOnOtherDevice
                    or DohStatus.ReactivateRequired)
                {
                    _dohlogger.Info($"DNS security is disabled on Verona Cloud. Networking check at startup will be skipped. Status:{Status}");
                    return;
                }

                string dnsFilterDir = DnsFilterWatcher.GetDnsFilterDirectory();
                FileInfo configJson = new FileInfo(Path.Combine(dnsFilterDir, "config.json"));
                if (!configJson.Exists)
                {
                    _dohlogger.Info("'config.json' is not found (Perhaps the DNS filter is not enabled). Path:{}", configJson.FullName);
                    return;
                }

                DnsFilterConfig dnsFilterConfig = GetCurrnetDnsFilterConfig();
                // IsOldVersion is nullable; only an explicit true clears the UUID.
                if (dnsFilterConfig.IsOldVersion.HasValue && dnsFilterConfig.IsOldVersion.Value)
                {
                    _productUuid = string.Empty;
                }

                _dohlogger.Debug("Successflly loaded config.json. config: {}", dnsFilterConfig);
                // The key read here also supplies the server address and port used for the
                // request.
                var (dohKey, secret) = DnsFilterWatcher.ReadDohFiles(dnsFilterDir, dnsFilterConfig.TenantName, dnsFilterConfig.DohId);

                string data = DnsFilterWatcher.CreateData();
                var dohInitResponse = await DohKeyInitConnection.GetAsync(
                    dohKey,
                    dohKey.SystemNocAddress,
                    dohKey.SystemNocPrimaryPort,
                    secret,
                    data,
                    _productUuid,
                    CancellationToken.None
                ).ConfigureAwait(false);

                // A missing key enables DoH; a value that is not a boolean, such as "yes", makes
                // bool.Parse throw, which reaches the outer catch and leaves IsUnderAg false.
                if (dohInitResponse.Data.TryGetValue("stop_doh", out string stopDohString) &&
                    bool.Parse(stopDohString))
                {
                    DnsFilterWatcher.DisableDoh();
                    _dohlogger.Info("DoH stopped because Verona Client is under Verona Edge");
                    IsUnderAg = true;
                }
                else
                {
                    DnsFilterWatcher.EnableDoH();
                    _dohlogger.Info("DoH started.");
                    IsUnderAg = false;
                }

                // config.jsonの"entrypoint_address"が空文字かnullだった場合はEntryPointのアドレス情報を追記する
                if (string.IsNullOrEmpty(dnsFilterConfig.EntryPointAddress) &&
                    dohInitResponse.Data.TryGetValue("entrypoint_address", out string entrypointAddress))
                {
                    using FileStream configJsonWriteStream = configJson.Create();
                    // The record is copied with the address from the response and written over
                    // config.json, so later GetCurrnetDnsFilterConfig reads and
                    // IsConnectedToDohServer see the entry point.
                    dnsFilterConfig = dnsFilterConfig with { EntryPointAddress = entrypointAddress };
                    try
                    {
                        JsonSerializer.Serialize(configJsonWriteStream, dnsFilterConfig);
                    }
                    catch (Exception ex)
                    {
                        _dohlogger.Warn(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _dohlogger.Error($"An error has occurred while judging Verona Client is under Verona Edge or not. {ex}");
                IsUnderAg = false;
            }
        }

        /// <summary>
        /// Handles each address change in stages. It skips when DoH is unavailable or switched off,
        /// and marks no active NIC when the network is down. It skips on a VPN transition and
        /// re-runs the stop check. It then verifies the DoH service and the entry point connection
        /// before forcing loopback DNS when non-VPN interfaces list other servers. As an async
        /// event handler it can run alongside the polling loop and alongside itself.
        /// </summary>
        private static async void AddressChangedCallback(object sender, EventArgs e)
        {
            _dohlogger.Info("Detected network address change.");
            // Matched by substring against adapter descriptions further down;
            // IsVpnStatusUpdatedForAgCheck compares them for equality instead.
            var vpnInterfaces = new string[]
            {
                "WireGuard Tunnel",
                "Verona",
                "TAP-Windows Adapter",
                "Wintun Userspace Tunnel"
            };
            if (Status is DohStatus.ServiceUnavailable or DohStatus.FeatureDisabled)
            {
                _dohlogger.Info($"Address change cannnot not be executed via RAS service. DoH status:{Status}");
                return;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                _dohlogger.Info("Network is not available. Address change will not be execused.");
                IsUnderAg = false;
                Status = DohStatus.ActiveNicNotFound;
                return;
            }

            // True both while a listed VPN adapter is up and once after it goes down, so the rest
            // of the handler runs only outside such a transition.
            if (IsVpnStatusUpdatedForAgCheck(vpnInterfaces))
            {
                _dohlogger.Debug("VPN status changed. DoH availability check will be skipped.");
                return;
            }

            //AG下に繋がっているかの判定
            await CheckIsUnderAgAndSwitchDoh();
            if (IsUnderAg)
            {
                // DohStatusは変更しない
                return;
            }

            if (!IsDohServiceActive())
            {
                _dohlogger.Info("Address change should not be executed. DoH service has stopped.");
                return;
            }

            //VeronaのDNS Filterへの通信確認
            await CanResolveNameByDohAsync();
            // Without an established connection to an entry point, system DNS is restored instead
            // of pointed at loopback.
            if (!IsConnectedToDohServer())
            {
                SystemDNSConfigurator.RestoreSystemDNS();
                _dohlogger.Info("There are no connections to Entrypoint DNS. Address change will not be excused.");
                return;
            }

            //DNSのアドレスが変更されたか
            var intarfaces = NetworkInterface.GetAllNetworkInterfaces().Where(x => x.GetIPProperties().DnsAddresses.Any(y => !IPAddress.IsLoopback(y) && !y.IsIPv6SiteLocal)).ToList();
            if (!intarfaces.Any())
            {
                return;
            }

            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (var i = intarfaces.Count - 1; i >= 0; i--)
            {
                foreach (var vpnInterface in vpnInterfaces)
                {
                    if (intarfaces[i].Description.Contains(vpnInterface))
                    {
                        _dohlogger.Info($"No need to check addresschange:{intarfaces[i].Description}");
                        intarfaces.RemoveAt(i);
                        break;
                    }
                }
            }
            // DNSのアドレスがLoopback以外になっていた場合の対処
            if (intarfaces.Any())
            {
                intarfaces.ForEach(x =>
                    _dohlogger.Info($"Need to set DNS address to loopback (127.0.0.1). InterfaceName:{x.Description}")
                );
                // One call sets both loopback addresses, however many interfaces remained.
                SystemDNSConfigurator.SetSystemDNS(new[] { IPAddress.Loopback, IPAddress.IPv6Loopback });
                _dohlogger.Info("Configured DNS address for added interface.");
                _dohlogger.Info("-------------------------------------------------------------");
            }

            // Reached on every path past the connection check, even when no interface needed a
            // change.
            await DnsFilterWatcher.UpdateDohKeyStatusAsync(GetCurrnetDnsFilterConfig());
        }

        /// <summary>
        /// Compares the active TCP connections against the pipe-separated addresses in the config's
        /// entry point field and returns true if any is established on port 443. The comparison
        /// uses the string form of the remote address, so a listed address must match
        /// IPAddress.ToString exactly. An empty entry point field gives false.
        /// </summary>
        public static bool IsConnectedToDohServer()
        {
            var dnsFilterConfig = GetCurrnetDnsFilterConfig();

            if (string.IsNullOrEmpty(dnsFilterConfig.EntryPointAddress))
            {
                _dohlogger.Warn("Failed to get entrypoint addresses.");
                return false;
            }

            string[] ipAddressToCheck = dnsFilterConfig.EntryPointAddress.Split('|');
            // GetActiveTcpConnections is called once; Any and the foreach below re-filter the same
            // snapshot.
            var connections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Where(x => ipAddressToCheck.Contains(x.RemoteEndPoint.Address.ToString())
                            && x.RemoteEndPoint.Port == 443
                            && x.State == TcpState.Established);

            if (connections.Any())
            {
                // Connections are logged only while Status is not Active, so the steady state adds
                // no debug lines.
                if (Status != DohStatus.Active)
                {
                    foreach (var connection in connections)
                    {
                        _dohlogger.Debug($"Connected to DoH server: {connection.RemoteEndPoint.Address}:{connection.RemoteEndPoint.Port}:{connection.State}");
                    }
                }
                return true;
            }

            return false;
        }

        private static bool DoHServiceExists()
        {
            // Any exception from opening or reading the service counts as absent, so the loop
            // stops instead of failing.
            try
            {
                using (var sc = new ServiceController(_serviceName))
                {
                    return sc.ServiceName == _serviceName;
                }
            }
            catch (Exception e)
            {
                _dohlogger.Warn("Getting Service error." + Environment.NewLine + e);
                return false;
            }
        }

        /// <summary>
        /// True only when the service exists and reports Running; Stopped, pending states and
        /// failures all give false.
        /// </summary>
        public static bool IsDohServiceActive()
        {
            try
            {
                using (var sc = new ServiceController(_serviceName))
                {
                    return sc.ServiceName == _serviceName
                           && sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception e)
            {
                _dohlogger.Warn("Service error." + e);
                return false;
            }
        }

        /// <summary>
        /// Sends an A query for a fixed name to the loopback resolver and returns true if the
        /// answer holds at least one A record. DNS errors and any other exception give false.
        /// Progress is logged only while Status is not Active, while failures are always logged.
        /// </summary>
        public static async Task<bool> CanResolveNameByDohAsync()
        {
            var shouldLog = Status != DohStatus.Active;

            try
            {
                if (shouldLog)
                {
                    _dohlogger.Info("Check DoH status.");
                }

                var queryResult = await _client.QueryAsync("example.com", QueryType.A);
                var arecord = queryResult.Answers.ARecords().FirstOrDefault();

                if (arecord != null)
                {
                    if (shouldLog)
                    {
                        _dohlogger.Info("Query Response: " + arecord.Address.ToString());
                    }
                    return true;
                }
                else
                {
                    _dohlogger.Warn("Name resolution failed.");
                    return false;
                }
            }
            catch (DnsResponseException de)
            {
                _dohlogger.Warn(de, $"DoH resolution failed. Code:{de.Code} Message:{de.Message}" +
                    $"{Environment.NewLine}StackTrace:{de.StackTrace}"
                    );
                return false;
            }
            catch (Exception e)
            {
                _dohlogger.Error(e, "Unexpected error has occurred at DoH monitoring.");
                return false;
            }
        }

        /// <summary>
        /// Looser than IsLoopbackDns: one loopback server of either family on the best interface is
        /// enough, and any failure, including no matching NIC, gives false.
        /// </summary>
        public static bool IsDnsAddressValid()
        {
            try
            {
                var nic = GetNetworkInterfaceByIndex(CheckNetworkInterface());
                if (nic is null)
                {
                    return false;
                }

                return nic.GetIPProperties().DnsAddresses.Any(x => IPAddress.IsLoopback(x));
            }
            catch (Exception e)
            {
                _dohlogger.Warn(e, "Unexpected exception in getting DNS address.");
                return false;
            }
        }

        /// <summary>
        /// Reads config.json from the common application data folder on each call; a missing file
        /// or a parse error returns the type's default value instead of throwing.
        /// </summary>
        private static DnsFilterConfig GetCurrnetDnsFilterConfig()
        {
            FileInfo configJson = new FileInfo(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "V-Client", "dnsfilter"), "config.json"));
            if (!configJson.Exists)
            {
                _dohlogger.Info("'config.json' is not found (Perhaps the DNS filter is not enabled). Path:{}", configJson.FullName);
                return default;
            }

            try
            {
                using (FileStream configJsonReadStream = configJson.OpenRead())
                {
                    return JsonSerializer.Deserialize<DnsFilterConfig>(configJsonReadStream);
                }
            }
            catch (Exception ex)
            {
                _dohlogger.Warn(ex);
                return default;
            }
        }

        /// <summary>
        /// anycastNICを除いてアクティブなNICを返す
        /// </summary>
        /// <returns>Best NetworkInterface</returns>
        public static NetworkInterface GetActiveInterface()
        {
            uint index = CheckNetworkInterface();
            if (index <= 0)
            {
                return null;
            }

            var nic = GetNetworkInterfaceByIndex(index);
            if (nic == null)
            {
                return null;
            }
            _dohlogger.Debug("Best interface:\r\n"
                          + $" Index {index}\r\n"
                          + $" Description: {nic.Description}\r\n"
                          + $" Id: {nic.Id}"
                         );
            return nic;
        }

        /// <summary>
        /// Tries IPv4 interface indexes first, then IPv6, skipping VPN adapters. SingleOrDefault
        /// throws if two remaining interfaces report the same index.
        /// </summary>
        public static NetworkInterface GetNetworkInterfaceByIndex(uint index)
        {
            var ipv4Nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv4) && IsNotVpnInterface(thisInterface))
                .Select(thisInterface => new { thisInterface, ipv4Properties = thisInterface.GetIPProperties().GetIPv4Properties() })
                .Where(e => (e.ipv4Properties != null) && (e.ipv4Properties.Index == index))
                .Select(e => e.thisInterface)
                .SingleOrDefault();
            if (ipv4Nic != null)
            {
                return ipv4Nic;
            }

            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv6) && IsNotVpnInterface(thisInterface))
                .Select(thisInterface => new { thisInterface, ipv6Properties = thisInterface.GetIPProperties().GetIPv6Properties() })
                .Where(e => (e.ipv6Properties != null) && (e.ipv6Properties.Index == index))
                .Select(e => e.thisInterface)
                .SingleOrDefault();
        }

        /// <summary>
        /// Asks the routing table which interface would carry traffic to a fixed IPv4 destination
        /// and returns its index, or 0 on any failure, which callers treat as no interface.
        /// </summary>
        public static uint CheckNetworkInterface()
        {
            try
            {
                _dohlogger.Debug("Try to get active interface to example.com");
                // The address bytes are read in memory order, so on a little-endian machine the
                // integer keeps the network byte sequence that GetBestInterface reads.
                uint destAddr = BitConverter.ToUInt32(IPAddress.Parse("93.184.216.34").GetAddressBytes(), 0);
                Win32ApiCalls.SockAddrIn sockAddrIn = new(); 

                sockAddrIn.sin_family = (ushort)AddressFamily.InterNetwork;
                sockAddrIn.sin_port = 443;
                sockAddrIn.sin_addr = destAddr;
                sockAddrIn.sin_zero = new byte[8];

                // A nonzero result is a Win32 error code, rethrown as Win32Exception and turned
                // into 0 by its catch.
                int serror = Win32ApiCalls.GetBestInterface(destAddr, out uint bestIfIndex);
                if (serror != 0)
                {
                    throw new Win32Exception(serror);
                }

                return bestIfIndex;
            }
            catch (SocketException ex)
            {
                _dohlogger.Warn(ex, "SocketException caught at GetBestInterface API.");
                return 0;
            }
            catch (ArgumentNullException ex)
            {
                _dohlogger.Warn(ex, "ArgumentNullException caught at GetBestInterface API.");
                return 0;
            }
            catch (NullReferenceException ex)
            {
                _dohlogger.Warn(ex, "NullReferenceException caught at GetBestInterface API.");
                return 0;
            }
            catch (Win32Exception ex)
            {
                _dohlogger.Warn(ex, "Win32Exception caught at GetBestInterface API.");
                return 0;
            }
            catch (Exception ex)
            {
                _dohlogger.Warn(ex, "Exception caught at GetBestInterface API.");
                return 0;
            }
        }

        public static bool IsLoopbackDns(NetworkInterface activeNic)
        {
            IPAddressCollection dnsAddressCollection = activeNic.GetIPProperties().DnsAddresses;
            bool hasIPv4Dns = dnsAddressCollection.Any(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            bool hasIPv6Dns = dnsAddressCollection.Any(ip => ip.AddressFamily == AddressFamily.InterNetworkV6);

            var availableIPv4LoopbackAddressCollection = dnsAddressCollection.Where(ip => IPAddress.IsLoopback(ip) && ip.AddressFamily == AddressFamily.InterNetwork);
            var availableIPv6LoopbackAddressCollection = dnsAddressCollection.Where(ip => IPAddress.IsLoopback(ip) && ip.AddressFamily == AddressFamily.InterNetworkV6);

            return (!hasIPv4Dns || availableIPv4LoopbackAddressCollection.Any()) && (!hasIPv6Dns || availableIPv6LoopbackAddressCollection.Any());
        }

        /// <summary>
        /// Runs the checks in order and sets Status at the first failing stage: FeatureDisabled for
        /// a stopped service, ActiveNicNotFound, DohSuspended when offline, DnsSecurityDisabled
        /// without an entry point connection. Otherwise it sets Active, or OutOfService if the
        /// connection is gone by the second check. With Status Active and IsUnderAg true it returns
        /// and leaves Status as it was.
        /// </summary>
        internal static async Task CheckDohAvailabilityAndMakeAction()
        {
            if (!IsDohServiceActive())
            {
                Status = DohStatus.FeatureDisabled;
                _dohlogger.Warn("DoH does not work currently.");
                return;
            }
            _dohlogger.Debug("DoH Status is active.");

            // NICがなければステータスを更新して終了する
            var activeNic = GetActiveInterface();
            if (activeNic == null)
            {
                Status = DohStatus.ActiveNicNotFound;
                _dohlogger.Warn("Interface ID is invalid.");
                return;
            }
            // 外部と通信できない場合は、ステータスを更新して終了する
            if (!NetworkInterface.GetIsNetworkAvailable() || activeNic.OperationalStatus != OperationalStatus.Up)
            {
                _dohlogger.Debug("Intertet connection is not available.");
                Status = DohStatus.DohSuspended;
                return;
            }

            // AGに繋がっている場合はステータスの変更をしない
            if (Status == DohStatus.Active && IsUnderAg)
            {
                _dohlogger.Debug("Client is connected under AG. DoH availability check will be skipped.");
                return;
            }

            await CanResolveNameByDohAsync();

            // EntrypointとのTCP通信を確認する
            if (!IsConnectedToDohServer())
            {
                Status = DohStatus.DnsSecurityDisabled;
                _dohlogger.Warn("DoH is disabled. DNS server settings has restored.");
                return;
            }

            // DnsSettingInvalid is set only here and is replaced by the final connection check
            // below before the method returns.
            if (!IsLoopbackDns(activeNic) && Status != DohStatus.DnsSecurityDisabled)
            {
                Status = DohStatus.DnsSettingInvalid;
                _dohlogger.Warn("DoH is not available. DNS server setting is not correct. Set DNS server IP address to 127.0.0.1 or ::1.");
            }

            // EntrypointとのTCP通信が確認できた場合に、なんらかの理由でDNSサーバのIPが変わってしまっている場合はDNSサーバのIPを上書きする
            if (!IsUnderAg)
            {
                SystemDNSConfigurator.SetSystemDNS(new[] { IPAddress.Loopback, IPAddress.IPv6Loopback });
                _dohlogger.Warn("Connection to entrypoint succeeded. DNS server settings has changed to loopback.");
            }

            // TCP通信が確認できた場合は、Statusをコントロールして終了する
            if (IsConnectedToDohServer())
            {
                if (Status != DohStatus.Active)
                {
                    _dohlogger.Info("DoH status has become totally available.");
                }
                Status = DohStatus.Active;
                return;
            }

            Status = DohStatus.OutOfService;
            return;
        }

        /// <summary>
        /// Substring match, so any description containing one of the names counts as VPN; an empty
        /// description never does.
        /// </summary>
        internal static bool IsNotVpnInterface(NetworkInterface nic)
        {
            var vpnInterfaces = new List<string>
            {
                "WireGuard Tunnel",
                "Verona",
                "TAP-Windows Adapter",
                "Wintun Userspace Tunnel",
            };
            return !vpnInterfaces.Any(nic.Description.Contains);
        }

        /// <summary>
        /// Reports a VPN transition to the address-change handler. While any adapter whose
        /// description equals a listed name is up, is not of loopback, tunnel or unknown type, and
        /// has an IPv4 address, it returns true on every call. Once none is, it returns true one
        /// more time, then false.
        /// </summary>
        private static bool IsVpnStatusUpdatedForAgCheck(string[] vpnInterfaces)
        {
            var netIntefaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => vpnInterfaces.Contains(x.Description))
                .ToList();

            var isVpnStatusChanged = netIntefaces
                .Where(ni => ni != null && ni.OperationalStatus == OperationalStatus.Up &&
                              ni.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel or NetworkInterfaceType.Unknown) &&
                              ni.GetIPProperties().UnicastAddresses.Select(x => x.Address).Any(x => x.AddressFamily == AddressFamily.InterNetwork))
                .Any();

            if (isVpnStatusChanged)
            {
                _dohlogger.Debug("VPN status changed. down → Up");
                _hasVpnStatusChanged = true;
                return true;
            }

            if (_hasVpnStatusChanged)
            {
                _dohlogger.Debug("VPN status changed. Up → down");
                _hasVpnStatusChanged = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// P/Invoke declarations into the IP Helper library for the best-interface lookup.
        /// </summary>
        private static class Win32ApiCalls
        {
            [DllImport("iphlpapi.dll", CharSet = CharSet.Auto)]
            public static extern int GetBestInterface(UInt32 destAddr, out UInt32 bestIfIndex);

            [DllImport("iphlpapi.dll", CharSet = CharSet.Auto)]
            public static extern int GetBestInterfaceEx(SockAddrIn sockAddrIn, out UInt32 bestIfIndex);

            /// <summary>
            /// Mirrors the sockaddr_in layout: family, port, IPv4 address and eight padding bytes
            /// marshalled inline.
            /// </summary>
            public struct SockAddrIn
            {
                public UInt16 sin_family;
                public UInt16 sin_port;
                public UInt32 sin_addr;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
                public Byte[] sin_zero;
            }
        }
    }
}
