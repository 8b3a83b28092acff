using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Net;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Models.Entity.Response;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using ALTEVEL.Core.Service.Client;
using ALTEVEL.Win.Updater;
using NLog;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The key settings screen: adding a key from a ".nvraskey" file and its secret, and removing
    /// keys. RasKeyViewInfoList follows RasKeySetting.RasKeys.
    /// </summary>
    public class RasKeySettingService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly RasKeySetting rasKeySetting;
        private readonly IDataPath dataPath;
        private readonly NotifyService notify;
        private readonly VpnConnection vpn;
        private readonly AocUserHttpClient client;
        private readonly ReactivePropertySlim<RaskeyApplicationStatus> applicationStatus = new(RaskeyApplicationStatus.None);
        private readonly ReactivePropertySlim<string> statusMessage = new(string.Empty);
        private List<RasKeyResponse> aocKeys = new();
        private readonly ReactivePropertySlim<RasKeyCore?> preInitKey = new();
        private readonly ReactivePropertySlim<bool> isInitKeySuccess = new(false);
        private NvRasKey? preInitNvRasKey;
        private FileInfo? preInitKeyFile;

        public ObservableCollection<RasKeyViewInfo> RasKeyViewInfoList { get; } = new();

        /// <summary>
        /// The key read by LoadRasKeyFile, waiting for its secret.
        /// </summary>
        public ReadOnlyReactivePropertySlim<RasKeyCore?> PreInitKey { get; }
        public ReadOnlyReactivePropertySlim<bool> IsInitKeySuccess { get; }
        public IObservable<ProcRecievedEventArgs?> LocalProc { get; }

        /// <summary>
        /// The state of the user's keys at the portal, as the last check or install found it.
        /// </summary>
        public ReadOnlyReactivePropertySlim<RaskeyApplicationStatus> ApplicationStatus { get; }
        public ReadOnlyReactivePropertySlim<string> StatusMessage { get; }

        public RasKeySettingService(RasKeySetting rasKeySetting, IDataPath dataPath, NotifyService notify, VpnConnection vpn, LocalProcServer localProcServer, AocUserHttpClient client)
        {
            this.rasKeySetting = rasKeySetting;
            this.dataPath = dataPath;
            this.notify = notify;
            this.vpn = vpn;
            this.client = client;
            ApplicationStatus = applicationStatus.ToReadOnlyReactivePropertySlim();
            StatusMessage = statusMessage.ToReadOnlyReactivePropertySlim(string.Empty);
            PreInitKey = preInitKey.ToReadOnlyReactivePropertySlim();
            IsInitKeySuccess = isInitKeySuccess.ToReadOnlyReactivePropertySlim();
            LocalProc = localProcServer.Received;

            foreach (var key in rasKeySetting.RasKeys)
            {
                RasKeyViewInfoList.Add(ToViewInfo(key));
            }
            rasKeySetting.RasKeys.CollectionChanged += OnRasKeysChanged;
        }

        private static RasKeyViewInfo ToViewInfo(IRasKey key) => new(key.RasSeq, key.RasDesc);

        private void OnRasKeysChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    RasKeyViewInfoList.Insert(e.NewStartingIndex, ToViewInfo((IRasKey)e.NewItems![0]!));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RasKeyViewInfoList.RemoveAt(e.OldStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    RasKeyViewInfoList[e.NewStartingIndex] = ToViewInfo((IRasKey)e.NewItems![0]!);
                    break;
                default:
                    RasKeyViewInfoList.Clear();
                    foreach (var key in rasKeySetting.RasKeys)
                    {
                        RasKeyViewInfoList.Add(ToViewInfo(key));
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads a ".nvraskey" file into PreInitKey. A file that is no key is refused with a notice.
        /// </summary>
        public bool LoadRasKeyFile(FileInfo file)
        {
            try
            {
                var nvRasKey = NvRasKey.ReadFile(file);
                var (id, desc, ownerId, _, uuid) = nvRasKey.RasProperty;
                var (path, user, pass) = nvRasKey.ClientNocVer;
                var nocs = nvRasKey.SwitchNoc.Nocs.Select(x => new NocListUri(x.Host, x.Port, x.Path)).ToArray();
                preInitNvRasKey = nvRasKey;
                preInitKeyFile = file;
                preInitKey.Value = new RasKeyCore(new RasSequence(id), desc, uuid, ownerId, path, user, pass, nocs);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "LoadRasKeyFile failed. file:{0}", file.FullName);
                preInitKey.Value = null;
                notify.NotifyError(Resources.err_invalid_raskey_file);
                return false;
            }
        }

        /// <summary>
        /// Sends the init request of PreInitKey with the secret to its system NOC (primary port,
        /// then secondary) and installs the key from the reply. IsInitKeySuccess tells the outcome;
        /// a failure is told to the user.
        /// </summary>
        public async Task InitRasKeyAsync(string secret)
        {
            isInitKeySuccess.Value = false;
            var core = preInitKey.Value;
            var nvRasKey = preInitNvRasKey;
            if (core is null || nvRasKey is null)
            {
                return;
            }
            var (host, port, secondaryPort) = nvRasKey.SystemNoc;
            var body = $"proc=init,ras_seq={core.RasSequence},ras_uuid={core.RasUuid},secret={Uri.EscapeDataString(secret)}";
            var noc = new SystemNocSetting(host, port, secondaryPort, -1);
            NocResponse reply;
            try
            {
                reply = await NocRequest.PostAsync(host, noc, body).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "RasKey init request failed. host:{0}", host);
                notify.NotifyError(Resources.err_raskey_init_failed + Environment.NewLine + ex.Message);
                return;
            }
            if (reply.HasError)
            {
                notify.NotifyError(reply.NocMessage.Length > 0 ? reply.NocMessage : Resources.err_raskey_init_failed);
                return;
            }
            InstallInitReply(reply, secret, noc.SuccessPort == secondaryPort);
        }

        /// <summary>
        /// Builds the key of PreInitKey from a successful init reply ("con_hash", "cert_key"),
        /// writes it to its key folder and adds it to RasKeySetting. secondary tells which system NOC
        /// port answered.
        /// </summary>
        public void InstallInitReply(NocResponse reply, string secret, bool secondary)
        {
            var core = preInitKey.Value ?? throw new InvalidOperationException("No key file is loaded.");
            var (host, port, secondaryPort) = preInitNvRasKey!.SystemNoc;
            var directory = new DirectoryInfo(Path.Combine(dataPath.KeyDir.FullName, core.RasSequence.ToString()));
            var key = RasKey.FromRasKeyCore(core, new SystemNocInfo(host, port, secondaryPort), secret, reply.Data, directory);
            key.SystemNoc.Success(secondary);
            rasKeySetting.Add(key, preInitKeyFile!);
            isInitKeySuccess.Value = true;
        }

        /// <summary>
        /// Removes an installed key: disconnects first when it is the connected one, asks the
        /// service to remove its certificates and PKCS#12, then deletes its folder and list entry.
        /// </summary>
        public async Task RemoveRasKey(RasSequence seq)
        {
            if (vpn.Status.Value.ConnectingOrConnected() && vpn.ConnectedRasSeq == seq)
            {
                await vpn.DisconnectAsync();
            }
            await RequestQuietlyAsync(new RemovePrivateCertsRequest(seq.ToString()));
            await RequestQuietlyAsync(new RemovePkcs12Request(vpn.GetPkcs12Path(seq)));
            rasKeySetting.Remove(seq);
        }

        /// <summary>
        /// A key the portal offered at the last check is installed here.
        /// </summary>
        public bool IsInstalledRaskeyFromAocExists()
        {
            return aocKeys.Any(x => rasKeySetting.RasKeys.Any(k => k.RasSeq.ToString() == x.RasSeq));
        }

        /// <summary>
        /// Asks the portal for the user's keys. With reload they are only checked: NotApplied when
        /// there are none, Applied with NotInstalled while one is not installed here, else Applied alone
        /// (which the key screen's sign-in turns into a reinstall). Otherwise each is installed
        /// like a key file with its secret, Complete when all were. A 401 is reported as AuthError
        /// and reaches the caller.
        /// </summary>
        public async Task InstallRasykeFromAocAsync(bool reload)
        {
            try
            {
                aocKeys = await client.GetRasKeysAsync();
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                SetStatus(RaskeyApplicationStatus.AuthError, ex.Message);
                throw;
            }
            catch (HttpRequestException ex) when (ex.StatusCode is not null)
            {
                SetStatus(RaskeyApplicationStatus.ServerError, ex.Message);
                return;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Portal keys could not be read.");
                SetStatus(RaskeyApplicationStatus.NetworkError, ex.Message);
                return;
            }

            if (aocKeys.Count == 0)
            {
                SetStatus(RaskeyApplicationStatus.NotApplied, string.Empty);
                return;
            }
            if (reload)
            {
                var missing = aocKeys.Count(x => !rasKeySetting.RasKeys.Any(k => k.RasSeq.ToString() == x.RasSeq));
                SetStatus(missing > 0 ? RaskeyApplicationStatus.Applied | RaskeyApplicationStatus.NotInstalled : RaskeyApplicationStatus.Applied, string.Empty);
                return;
            }

            Directory.CreateDirectory(dataPath.TempPath);
            foreach (var aocKey in aocKeys)
            {
                var file = new FileInfo(Path.Combine(dataPath.TempPath, aocKey.RasSeq + ".nvraskey"));
                isInitKeySuccess.Value = false;
                try
                {
                    await File.WriteAllBytesAsync(file.FullName, Convert.FromBase64String(aocKey.Key));
                    if (LoadRasKeyFile(file))
                    {
                        await InitRasKeyAsync(aocKey.Secret);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Portal key could not be installed. seq:{0}", aocKey.RasSeq);
                }
                finally
                {
                    file.Delete();
                }
                if (!isInitKeySuccess.Value)
                {
                    SetStatus(RaskeyApplicationStatus.Applied | RaskeyApplicationStatus.NotInstalled | RaskeyApplicationStatus.ServerError, aocKey.RasSeq);
                    return;
                }
            }
            SetStatus(RaskeyApplicationStatus.Complete, string.Join(", ", aocKeys.Select(x => x.RasSeq)));
        }

        private void SetStatus(RaskeyApplicationStatus status, string message)
        {
            logger.Info("Portal key status:{0} {1}", status, message);
            statusMessage.Value = message;
            applicationStatus.Value = status;
        }

        private static async Task RequestQuietlyAsync(ActionRequest request)
        {
            try
            {
                var result = await request.RequestAsync<ActionResult>().ConfigureAwait(false);
                if (result.ResultCode != 0)
                {
                    logger.Warn("Request failed. request:{0} message:{1}", request.Action, result.Message);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Request failed. request:{0}", request.Action);
            }
        }
    }
}
