/*
 * Runs one VPN session for the selected key. ConnectAsync posts a connect request to the key's
 * system NOC and stores the reply in the key's NOC settings. It then tries each type from
 * TunnelOrder, sending the service the requests that open it, until one succeeds. The open tunnel
 * is recorded in connectedKey and tunnelType, which a background loop checks every ten seconds and
 * DisconnectAsync closes. The attempt counter ties these together: DisconnectAsync increments it,
 * and a connect begun earlier stops at its next check and closes any tunnel it just opened.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using ALTEVEL.Core.Const;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Extensions;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using ALTEVEL.Core.Service.Client;
using ALTEVEL.Win.Updater;
using NLog;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models.Domain
{
    /// <summary>
    /// The VPN connection of the selected key: the NOC connect request, then the tunnel through the
    /// service by the chosen VPN type, watching it while connected, and ending it.
    /// </summary>
    public class VpnConnection
    {
        /// <summary>
        /// Loopback port on which GetOpenVpnStateAsync asks OpenVPN's management interface for its
        /// state.
        /// </summary>
        private const int OpenVpnManagementPort = 7503;
        /// <summary>
        /// Added to a command's own Timeout for the pipe wait, so the pipe outlasts the service's
        /// limit; rasdial's 30000 ms gives 33000 ms.
        /// </summary>
        private const int PipeTimeoutMs = 3000;
        /// <summary>
        /// Delay between two liveness checks in the monitor loop.
        /// </summary>
        private static readonly TimeSpan MonitorInterval = TimeSpan.FromSeconds(10);
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly RasKeySetting rasKeySetting;
        private readonly UserSetting setting;
        private readonly HistoryService history;
        private readonly NotifyService notify;
        private readonly IDataPath dataPath;
        /// <summary>
        /// Private writable sources behind the read-only properties below, so only this class
        /// changes them; status starts as StoppedProperly.
        /// </summary>
        private readonly ReactivePropertySlim<ConnectionStatus> status = new(ConnectionStatus.StoppedProperly);
        private readonly ReactivePropertySlim<NocErrorCode> nocErrorCode = new(Enums.NocErrorCode.None);
        private readonly ReactivePropertySlim<bool> isDisconnecting = new(false);
        private readonly ReactivePropertySlim<bool> isManualDisconnecting = new(false);
        /// <summary>
        /// Cancels the running monitor loop; each StartMonitoring replaces it and DisconnectAsync
        /// cancels it.
        /// </summary>
        private CancellationTokenSource? monitorCts;
        /// <summary>
        /// Set together with tunnelType once a tunnel opens. The monitor clears only tunnelType
        /// when the tunnel is lost, so the key stays known for the reconnect.
        /// </summary>
        private IRasKey? connectedKey;
        private VpnType? tunnelType;
        /// <summary>
        /// -1 means no OpenVPN process is known. It is set from the service's reply after an
        /// OvpnRequest and reset once CloseTunnelAsync kills that process.
        /// </summary>
        private int ovpnPid = -1;
        /// <summary>
        /// Counts disconnects, so that a connect running meanwhile gives up.
        /// </summary>
        private int attempt;

        public ReadOnlyReactivePropertySlim<ConnectionStatus> Status { get; }
        public ReadOnlyReactivePropertySlim<NocErrorCode> NocErrorCode { get; }
        public ReadOnlyReactivePropertySlim<bool> IsDisconnecting { get; }
        public ReadOnlyReactivePropertySlim<bool> IsManualDisconnecting { get; }
        /// <summary>
        /// True while the connection is watched.
        /// </summary>
        public ReactivePropertySlim<bool> IsMonitoring { get; } = new(false);
        /// <summary>
        /// True from a connect request until the first "connected" notice has been handled.
        /// </summary>
        public ReactivePropertySlim<bool> IsFirstConnect { get; } = new(false);
        /// <summary>
        /// True while the policy screen applies options; its disconnect does not count as the
        /// user's.
        /// </summary>
        public bool IsOptionApplying { get; set; }

        /// <summary>
        /// The key of the current connection.
        /// </summary>
        public RasSequence? ConnectedRasSeq => connectedKey?.RasSeq;

        /// <summary>
        /// Every read-only property wraps one private property, so outside code can watch the
        /// values but never set them.
        /// </summary>
        public VpnConnection(RasKeySetting rasKeySetting, UserSetting setting, HistoryService history, NotifyService notify, IDataPath dataPath)
        {
            this.rasKeySetting = rasKeySetting;
            this.setting = setting;
            this.history = history;
            this.notify = notify;
            this.dataPath = dataPath;
            Status = status.ToReadOnlyReactivePropertySlim();
            NocErrorCode = nocErrorCode.ToReadOnlyReactivePropertySlim();
            IsDisconnecting = isDisconnecting.ToReadOnlyReactivePropertySlim();
            IsManualDisconnecting = isManualDisconnecting.ToReadOnlyReactivePropertySlim();
        }

        /// <summary>
        /// Connects the selected key. The status ends Connected, or Failed with the reason told
        /// (NOC errors also in NocErrorCode).
        /// </summary>
        public async Task ConnectAsync(bool manual = false)
        {
            var key = rasKeySetting.SelectedRasKey.Value;
            // Nothing happens without a selected key or while a connect or connection is already
            // under way, so a second press does not start a second tunnel.
            if (key is null || status.Value.ConnectingOrConnected())
            {
                return;
            }
            // manual is only written to the log here; the connect itself does not depend on it.
            logger.Info("Connect. seq:{0} manual:{1}", key.RasSeq, manual);
            // Clears the flag a user's earlier disconnect left set, so a new connect no longer
            // reads as a manual stop.
            isManualDisconnecting.Value = false;
            if (await ConnectCoreAsync(key, false).ConfigureAwait(false))
            {
                // The monitor starts only after a tunnel is open; a failed connect leaves the
                // status Failed and nothing is watched.
                StartMonitoring(key);
            }
        }

        /// <summary>
        /// Returns true once a tunnel is open and recorded. With reconnect set, the status stays at
        /// Reconnecting instead of moving through Checking and Connecting, and the history records
        /// Reconnect instead of Connect.
        /// </summary>
        private async Task<bool> ConnectCoreAsync(IRasKey key, bool reconnect)
        {
            // Snapshot of the disconnect counter. If DisconnectAsync runs during any await below,
            // the values differ and this attempt gives up without touching the status.
            var myAttempt = attempt;
            if (!reconnect)
            {
                status.Value = ConnectionStatus.Checking;
            }
            // Cleared for each attempt, so Fail sees only an error code from this reply.
            nocErrorCode.Value = Enums.NocErrorCode.None;
            NocResponse reply;
            try
            {
                // The connect request to the key's system NOC.
                reply = await NocRequest.PostAsync(key.CurrentSystemNoc, key.SystemNoc, CreateConnectBody(key)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "NOC request failed.");
                // Failure is reported only when no disconnect came in between, so Failed never
                // overwrites the StoppedProperly a disconnect has just set.
                if (myAttempt == attempt)
                {
                    Fail(key, Resources.err_noc_unreachable, ex.Message);
                }
                return false;
            }
            // When the reply carries a NOC error, ApplyNocReply has already called Fail. A reply
            // that arrives after a disconnect is not stored at all.
            if (myAttempt != attempt || !ApplyNocReply(key, reply))
            {
                return false;
            }

            var lastError = string.Empty;
            // Each type is tried in turn. A failure closes its half-open tunnel and moves on, and
            // lastError keeps only the message of the last type tried.
            foreach (var type in TunnelOrder(setting.VpnType.Value))
            {
                if (myAttempt != attempt)
                {
                    return false;
                }
                if (!reconnect)
                {
                    status.Value = ConnectionStatus.Connecting;
                }
                try
                {
                    await OpenTunnelAsync(type, key, reply).ConfigureAwait(false);
                    // A disconnect arrived while the tunnel was opening. DisconnectAsync saw no
                    // tunnelType yet and so closed nothing, which leaves closing this tunnel to
                    // this code.
                    if (myAttempt != attempt)
                    {
                        await CloseTunnelAsync(type, key).ConfigureAwait(false);
                        return false;
                    }
                    // The key and type are recorded before Connected is published, so code
                    // reacting to the status already finds them.
                    connectedKey = key;
                    tunnelType = type;
                    status.Value = ConnectionStatus.Connected;
                    history.Write(key.RasSeq.ToString(), key.RasDesc, reconnect ? HistoryEvents.Reconnect : HistoryEvents.Connect, type.ToString());
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Tunnel failed. type:{0}", type);
                    lastError = ex.Message;
                    await CloseTunnelAsync(type, key).ConfigureAwait(false);
                }
            }
            // Every type failed. With Auto, the reported detail is the last type's (IKEv2) error.
            if (myAttempt == attempt)
            {
                Fail(key, Resources.err_connect_failed, lastError);
            }
            return false;
        }

        /// <summary>
        /// Builds comma-separated name=value pairs. Values are percent-escaped, so a comma inside
        /// one (a,b becomes a%2Cb) cannot split a pair; a null value becomes empty. The VPN type is
        /// appended as the enum's name, unescaped.
        /// </summary>
        private string CreateConnectBody(IRasKey key)
        {
            static string E(string? value) => Uri.EscapeDataString(value ?? string.Empty);
            return new StringBuilder("proc=connect")
                .Append(",ras_seq=").Append(E(key.RasSeq.ToString()))
                .Append(",con_hash=").Append(E(key.Noc.ConHash))
                .Append(",last_con_date=").Append(E(key.Noc.LastConnDate))
                .Append(",secret=").Append(E(key.SecretParams.RasSecret))
                .Append(",password=").Append(E(key.SecretParams.Password))
                .Append(",vpn_type=").Append(setting.VpnType.Value)
                .Append(",wg_pubkey=").Append(E(key.Keypair?.Public))
                .Append(",os_ver=").Append(E(Environment.OSVersion.Version.ToString()))
                .Append(",hostname=").Append(E(Environment.MachineName))
                .Append(",username=").Append(E(Environment.UserName))
                .ToString();
        }

        /// <summary>
        /// A NOC error goes into NocErrorCode and fails the connection. Otherwise the key's NOC
        /// setting is updated from the reply and saved.
        /// </summary>
        public bool ApplyNocReply(IRasKey key, NocResponse reply)
        {
            if (reply.HasError)
            {
                // The code is stored before Fail runs, because Fail uses it to skip the notice for
                // Auth and NoPassword.
                nocErrorCode.Value = reply.NocErrCode;
                Fail(key, Resources.err_connect_failed, reply.NocMessage);
                return false;
            }
            var data = reply.Data;
            // Only names present in the reply overwrite the key's values; absent ones keep what an
            // earlier connect stored.
            if (data.TryGetValue("con_hash", out var conHash))
            {
                key.Noc.ConHash = conHash;
            }
            if (data.TryGetValue("this_con_address", out var address))
            {
                // The previous address moves to LastConAddress before the new one replaces it, so
                // the two always hold the last two addresses the NOC reported.
                key.Noc.LastConAddress = key.Noc.ThisConAddress;
                key.Noc.ThisConAddress = address;
            }
            if (data.TryGetValue("target_ip", out var target))
            {
                key.Noc.VpnAddress = target;
            }
            if (data.TryGetValue("last_con_date", out var date))
            {
                key.Noc.LastConnDate = date;
                // The value is also pushed into the key's observable PrevConnDate.
                key.PrevConnDate.Value = date;
            }
            // Saved on every successful reply, even when no field changed.
            key.SaveNocSettings();
            return true;
        }

        private void Fail(IRasKey key, string message, string? detail)
        {
            status.Value = ConnectionStatus.Failed;
            // A non-empty detail goes on its own line after the message; a null or empty detail
            // leaves the message alone.
            var text = string.IsNullOrEmpty(detail) ? message : message + Environment.NewLine + detail;
            history.Write(key.RasSeq.ToString(), key.RasDesc, HistoryEvents.Failure, text);
            // Auth and NoPassword are handled by the callers (sign in again).
            if (nocErrorCode.Value is not (Enums.NocErrorCode.Auth or Enums.NocErrorCode.NoPassword))
            {
                notify.NotifyError(text);
            }
        }

        /// <summary>
        /// The tunnels tried for a VPN type: Auto tries OpenVpn, OpenVpnTun, WireGuard and IKEv2.
        /// </summary>
        public static IReadOnlyList<VpnType> TunnelOrder(VpnType type)
        {
            // Any type other than Auto gives a one-item list, so only that tunnel is tried.
            return type == VpnType.Auto
                ? [VpnType.OpenVpn, VpnType.OpenVpnTun, VpnType.WireGuard, VpnType.IKEv2]
                : [type];
        }

        /// <summary>
        /// Per-sequence file and entry names. Open, liveness check and close all rebuild them from
        /// the key's sequence, so they must stay identical across those calls.
        /// </summary>
        public string GetPkcs12Path(RasSequence seq) => Path.Combine(dataPath.TempPath, $"{seq}.p12");
        private string GetWgConfigPath(RasSequence seq) => Path.Combine(dataPath.TempPath, $"wg{seq}.conf");
        private string GetOvpnConfigPath(RasSequence seq) => Path.Combine(dataPath.TempPath, $"{seq}.ovpn");
        private static string GetIkev2EntryName(RasSequence seq) => $"ALTEVEL-{seq}";

        /// <summary>
        /// The service requests that open the tunnel of one VPN type, in order. The files they
        /// name (WireGuard and OpenVPN configs) are written here.
        /// </summary>
        public IReadOnlyList<ActionRequest> CreateTunnelRequests(VpnType type, IRasKey key, NocResponse reply)
        {
            var data = reply.Data;
            // The NOC's target_ip, stored by ApplyNocReply, is preferred. When it is empty, the
            // system NOC's host is used.
            var address = key.Noc.VpnAddress.NullIfEmpty() ?? key.CurrentSystemNoc;
            var pkcs12Path = GetPkcs12Path(key.RasSeq);
            // Creates the temp folder before any config or tls-auth file is written into it.
            Directory.CreateDirectory(dataPath.TempPath);
            switch (type)
            {
                case VpnType.WireGuard:
                    var wgConfig = new StringBuilder()
                        .AppendLine("[Interface]")
                        .AppendLine("PrivateKey = " + key.Keypair?.Private)
                        .AppendLine("Address = " + data.GetValueOrDefault("wg_address", string.Empty));
                    // A DNS line is written only when the reply names servers.
                    if (data.TryGetValue("wg_dns", out var dns))
                    {
                        wgConfig.AppendLine("DNS = " + dns);
                    }
                    wgConfig.AppendLine("[Peer]")
                        .AppendLine("PublicKey = " + Uri.UnescapeDataString(data.GetValueOrDefault("wg_server_pubkey", string.Empty)))
                        .AppendLine("AllowedIPs = " + data.GetValueOrDefault("wg_allowed_ips", "0.0.0.0/0"))
                        .AppendLine("Endpoint = " + address + ":" + data.GetValueOrDefault("wg_port", "51820"))
                        .AppendLine("PersistentKeepalive = 25");
                    var wgPath = GetWgConfigPath(key.RasSeq);
                    File.WriteAllText(wgPath, wgConfig.ToString());
                    // The config path is passed together with this process's id.
                    return [new WgConnectRequest(wgPath, Environment.ProcessId)];

                // Four steps in order: write the PKCS#12 file, import it into the machine store
                // with an empty password, recreate the VPN entry, and dial it. A key without
                // PKCS#12 data writes an empty file.
                case VpnType.IKEv2:
                    var entry = GetIkev2EntryName(key.RasSeq);
                    return
                    [
                        new AddPkcs12Request(pkcs12Path, key.Pkcs12 ?? []),
                        new CommandRequest("certutil", "-f", "-p", "", "-importpfx", pkcs12Path, "NoExport"),
                        // The entry of an earlier connect is replaced: Add-VpnConnection refuses a name that exists.
                        new CommandRequest("powershell", "-NoProfile", "-Command",
                            $"Remove-VpnConnection -Name '{entry}' -AllUserConnection -Force -ErrorAction SilentlyContinue; "
                            + $"Add-VpnConnection -Name '{entry}' -ServerAddress '{address}' -TunnelType Ikev2 -AuthenticationMethod MachineCertificate -AllUserConnection -Force") { Timeout = 30000 },
                        new CommandRequest("rasdial", entry) { Timeout = 30000 },
                    ];

                // Shared by OpenVpn and OpenVpnTun. They differ only in UseTun.
                default:
                    var confPath = GetOvpnConfigPath(key.RasSeq);
                    // The NOC's escaped config is preferred; without it a minimal TCP client
                    // config is written.
                    File.WriteAllText(confPath, data.TryGetValue("ovpn_conf", out var conf)
                        ? Uri.UnescapeDataString(conf)
                        : "client\nproto tcp-client\nnobind\npersist-key\npersist-tun\nremote-cert-tls server\nverb 3\n");
                    string? tlsAuthPath = null;
                    // The tls-auth file is written only when the reply carries one; otherwise
                    // TlsAuthPath stays null.
                    if (data.TryGetValue("tls_auth", out var tlsAuth))
                    {
                        tlsAuthPath = Path.Combine(dataPath.TempPath, $"{key.RasSeq}.tlsauth");
                        File.WriteAllText(tlsAuthPath, Uri.UnescapeDataString(tlsAuth));
                    }
                    return
                    [
                        new AddPkcs12Request(pkcs12Path, key.Pkcs12 ?? []),
                        new OvpnRequest(Path.Combine(AppContext.BaseDirectory, "openvpn", "openvpn.exe"))
                        {
                            ConfPath = confPath,
                            UseTun = type == VpnType.OpenVpnTun,
                            VpnAddress = address,
                            VpnPort = int.TryParse(data.GetValueOrDefault("vpn_port"), out var port) ? port : 443,
                            Pkcs12Path = pkcs12Path,
                            TlsAuthPath = tlsAuthPath,
                            BlockLocal = setting.UseBlockLocal.Value,
                            Proxy = setting.UseProxy.Value ? setting.ProxySettings.Value : null,
                        },
                    ];
            }
        }

        /// <summary>
        /// Sends each request in turn and stops at the first one that fails. The exception reaches
        /// ConnectCoreAsync, which closes this type and tries the next.
        /// </summary>
        private async Task OpenTunnelAsync(VpnType type, IRasKey key, NocResponse reply)
        {
            foreach (var request in CreateTunnelRequests(type, key, reply))
            {
                logger.Info("Request:{0}", request.Action);
                switch (request)
                {
                    case WgConnectRequest wg:
                        Check(await wg.RequestAsync<WgConnectResult>().ConfigureAwait(false));
                        break;
                    case OvpnRequest ovpn:
                        var started = await ovpn.RequestAsync<CommandResult>().ConfigureAwait(false);
                        Check(started);
                        // Kept so that IsOpenVpnRunning and CloseTunnelAsync can find this
                        // process.
                        ovpnPid = started.Pid;
                        // Starting the process is not enough: the step succeeds only once the
                        // management interface reports CONNECTED.
                        if (!await WaitOpenVpnConnectedAsync().ConfigureAwait(false))
                        {
                            throw new TimeoutException("OpenVPN did not connect.");
                        }
                        break;
                    case CommandRequest command:
                        // The pipe waits as long as the service lets the command run (rasdial: 30 s).
                        var result = await ProcessManagerClient.SendAsync<CommandResult>(command.JsonString, command.Timeout + PipeTimeoutMs).ConfigureAwait(false);
                        Check(result);
                        // A command whose service call succeeded still fails the step on a
                        // non-zero exit code, with its stdout in the message.
                        if (result.ExitCode != 0)
                        {
                            throw new InvalidOperationException($"{command.Command} exit code {result.ExitCode}. {result.Stdout}");
                        }
                        break;
                    // Covers AddPkcs12Request and any other plain action.
                    default:
                        Check(await request.RequestAsync<ActionResult>().ConfigureAwait(false));
                        break;
                }
            }
        }

        private static void Check(ActionResult result)
        {
            // Any non-zero result code throws, using the exception text when the service sent one
            // and the message otherwise.
            if (result.ResultCode != 0)
            {
                throw new InvalidOperationException(result.Exception ?? result.Message);
            }
        }

        private static async Task<bool> WaitOpenVpnConnectedAsync()
        {
            // Up to 30 polls one second apart, each after its delay, so OpenVPN gets about 30
            // seconds to connect.
            for (var i = 0; i < 30; i++)
            {
                await Task.Delay(1000).ConfigureAwait(false);
                if (await GetOpenVpnStateAsync().ConfigureAwait(false) == "CONNECTED")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The state OpenVPN's management interface reports ("CONNECTED", …), or null.
        /// </summary>
        private static async Task<string?> GetOpenVpnStateAsync()
        {
            // Opens a new connection on every call. Any failure, such as nothing listening yet, is
            // logged at debug level and gives null, which the wait loop treats as not connected.
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, OpenVpnManagementPort).ConfigureAwait(false);
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                using var writer = new StreamWriter(stream) { NewLine = "\n", AutoFlush = true };
                await writer.WriteLineAsync("state").ConfigureAwait(false);
                string? line;
                // Reads until END or the end of the stream. Lines that start with '>' are notices,
                // not the state reply.
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) is not null && line != "END")
                {
                    var fields = line.Split(',');
                    if (!line.StartsWith('>') && fields.Length > 1)
                    {
                        // The second comma field of the state line; a line such as
                        // time,CONNECTED,SUCCESS gives CONNECTED.
                        return fields[1];
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "OpenVPN management not reachable.");
            }
            return null;
        }

        /// <summary>
        /// Each type is checked its own way: WireGuard asks the service, IKEv2 looks for an
        /// interface with the entry's name, and OpenVPN checks its process.
        /// </summary>
        private async Task<bool> IsAliveAsync(VpnType type, IRasKey key)
        {
            switch (type)
            {
                case VpnType.WireGuard:
                    var path = GetWgConfigPath(key.RasSeq);
                    // The status request is synchronous, so it runs on the thread pool. A null
                    // result counts as not connected.
                    var result = await Task.Run(() => new WgGetStatusRequest(path).Request()).ConfigureAwait(false);
                    return result?.Status == WgConnectionStatus.Connected;
                case VpnType.IKEv2:
                    var entry = GetIkev2EntryName(key.RasSeq);
                    return NetworkInterface.GetAllNetworkInterfaces()
                        .Any(n => n.Name == entry && n.OperationalStatus == OperationalStatus.Up);
                default:
                    return IsOpenVpnRunning();
            }
        }

        private bool IsOpenVpnRunning()
        {
            try
            {
                // ovpnPid of -1, or a process that has gone, makes this throw ArgumentException,
                // which reads as not running.
                using var process = Process.GetProcessById(ovpnPid);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // The service's process may deny access; it is still there.
                logger.Debug(ex, "OpenVPN process check.");
                return true;
            }
        }

        /// <summary>
        /// Ends the tunnel of one VPN type; failures are logged.
        /// </summary>
        private async Task CloseTunnelAsync(VpnType type, IRasKey key)
        {
            // Errors are logged and never thrown, so a failed close never stops the next tunnel
            // type, the monitor or a disconnect.
            try
            {
                switch (type)
                {
                    case VpnType.WireGuard:
                        var path = GetWgConfigPath(key.RasSeq);
                        await Task.Run(() => new WgDisconnectRequest(path).Request()).ConfigureAwait(false);
                        // The WireGuard config file is deleted once its tunnel is closed.
                        File.Delete(path);
                        break;
                    case VpnType.IKEv2:
                        await new CommandRequest("rasdial", GetIkev2EntryName(key.RasSeq), "/disconnect").RequestAsync<CommandResult>().ConfigureAwait(false);
                        break;
                    default:
                        // Nothing is killed when no OpenVPN process was recorded.
                        if (ovpnPid > 0)
                        {
                            await new KillRequest(ovpnPid).RequestAsync<ActionResult>().ConfigureAwait(false);
                            ovpnPid = -1;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Close tunnel failed. type:{0}", type);
            }
        }

        /// <summary>
        /// Watches the tunnel. When it is lost, it reconnects while auto connect is on, otherwise
        /// the status becomes Failed.
        /// </summary>
        private void StartMonitoring(IRasKey key)
        {
            // Any earlier loop is cancelled first, so only one loop watches the tunnel at a time.
            monitorCts?.Cancel();
            var cts = new CancellationTokenSource();
            monitorCts = cts;
            IsMonitoring.Value = true;
            // Runs without being awaited; ConnectAsync returns while the loop keeps running.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        // Cancellation during the delay throws OperationCanceledException, which
                        // ends the loop quietly through the empty catch.
                        await Task.Delay(MonitorInterval, cts.Token).ConfigureAwait(false);
                        // A missing tunnelType, a live tunnel, or a cancel that came during the
                        // check all skip the round. The last keeps a disconnect that races the
                        // check from causing a reconnect.
                        if (tunnelType is not { } type || await IsAliveAsync(type, key).ConfigureAwait(false) || cts.IsCancellationRequested)
                        {
                            continue;
                        }
                        logger.Warn("Connection lost. type:{0}", type);
                        await CloseTunnelAsync(type, key).ConfigureAwait(false);
                        // Cleared so that a later DisconnectAsync does not close this tunnel a
                        // second time.
                        tunnelType = null;
                        if (!setting.IsAutoConnect.Value)
                        {
                            // With auto connect off, a lost tunnel ends as Failed, and the loop
                            // stops.
                            Fail(key, Resources.err_connection_lost, null);
                            break;
                        }
                        status.Value = ConnectionStatus.Reconnecting;
                        // Reuses the full connect, new NOC request included. Success records a new
                        // tunnelType, and the loop goes on watching it. Failure has already been
                        // reported (unless a disconnect superseded it), and the loop ends.
                        if (!await ConnectCoreAsync(key, true).ConfigureAwait(false))
                        {
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // Reset however the loop ends: cancel, failure or a lost tunnel with auto
                    // connect off.
                    IsMonitoring.Value = false;
                }
            });
        }

        /// <summary>
        /// Ends the connection. manual tells that the user asked for it.
        /// </summary>
        public async Task DisconnectAsync(bool manual = true)
        {
            // A tunnel that is still recorded is closed even when the status no longer reads as
            // connecting or connected.
            if (!status.Value.ConnectingOrConnected() && tunnelType is null)
            {
                return;
            }
            // Used only for the history entry; falls back to the selected key when no connection
            // was recorded.
            var key = connectedKey ?? rasKeySetting.SelectedRasKey.Value;
            // Incremented before any await, so a connect or reconnect in progress sees the change
            // at its next check and stops.
            Interlocked.Increment(ref attempt);
            isDisconnecting.Value = true;
            // A disconnect made while the policy screen applies options is never counted as the
            // user's.
            isManualDisconnecting.Value = manual && !IsOptionApplying;
            try
            {
                // The monitor is stopped before the tunnel is closed, so it cannot take the
                // closing tunnel as lost and reconnect.
                monitorCts?.Cancel();
                if (tunnelType is { } type && connectedKey is not null)
                {
                    await CloseTunnelAsync(type, connectedKey).ConfigureAwait(false);
                }
                tunnelType = null;
                connectedKey = null;
                // Set even when no tunnel was open, for example when the disconnect came during
                // the NOC request.
                status.Value = ConnectionStatus.StoppedProperly;
                if (key is not null)
                {
                    history.Write(key.RasSeq.ToString(), key.RasDesc, HistoryEvents.Disconnect, string.Empty);
                }
            }
            finally
            {
                // Cleared even if a step above throws, so the flag never stays set.
                isDisconnecting.Value = false;
            }
        }
    }
}
