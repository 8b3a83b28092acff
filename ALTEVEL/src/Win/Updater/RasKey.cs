/*
 * Holds one key's settings in memory and maps them to a group of side files that share one base
 * path (the key directory joined with the sequence) and differ only by suffix. A key is built from
 * parsed config text, from an NvRasKey, or from core data plus a string dictionary. After that,
 * LoadSettingFiles reads the side files or RegisterFiles writes them. LoadKeys scans every
 * subdirectory of a key folder and loads each key it finds. Kc2JsonConverter lets booleans stored
 * as strings such as "true" be read.
 */
using ALTEVEL.Core.Extensions;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Service.Client;
using NLog;
using Reactive.Bindings;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Tunnel;
using Web = System.Web;

namespace ALTEVEL.Win.Updater
{
    /// <summary>
    /// Reads booleans that are stored as JSON strings such as "true"; bool.Parse also accepts
    /// "True" and surrounding spaces but rejects "1" or "yes". A plain JSON boolean, which Write
    /// emits, is read as it is, so a saved value loads again.
    /// </summary>
    internal class Kc2JsonConverter : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType is JsonTokenType.True or JsonTokenType.False)
            {
                return reader.GetBoolean();
            }
            // A JSON null gives a null string here, which bool.Parse rejects, so it surfaces as
            // the JsonException below; a number token makes GetString throw
            // InvalidOperationException before the try, so that case is not wrapped.
            var str = reader.GetString();
            try
            {
                return bool.Parse(str);
            }
            catch (Exception ex)
            {
                throw new JsonException($"Invalid value for [bool]. value:${str}", ex);
            }
        }

        /// <summary>
        /// Always writes a real JSON boolean rather than the string form, so Read takes its first
        /// branch when the value is loaded again.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        {
            writer.WriteBooleanValue(value);
        }
    }

    public partial class RasKey : IRasKey
    {
        public bool IsInitialized { get; private set; }
        private string noc_ver { get; set; } = string.Empty;
        private string ras_type { get; set; } = string.Empty;
        public string NocName { get; set; } = string.Empty;

        public SystemNocSetting SystemNoc { get; private set; } = new();
        public NocSetting Noc { get; private set; } = new();
        public ConnectOption ConnectOption { get; private set; } = new();
        public Keypair? Keypair { get; set; }

        public SecretParams SecretParams { get; private set; } = new();
        /// <summary>
        /// Defaults used when a source gives no value: ParseConfig falls back to 60 and 1 when a
        /// part does not parse, while FromRasKeyCore sets 120 and 5 outright.
        /// </summary>
        private int switch_term_interval = 60;
        private int switch_term_retry = 1;

        public LboSetting? LboSetting { get; set; }

        private AocDomainSetting _aocDomainSetting = new();
        /// <summary>
        /// A null assignment is replaced by a fresh empty setting, so CurrentSystemNoc and
        /// IsAocDomainHost can dereference it without null checks.
        /// </summary>
        public AocDomainSetting AocDomainSetting { get => _aocDomainSetting; set
            {
                _aocDomainSetting = value ?? new AocDomainSetting();
            }
        }

        /// <summary>
        /// When current_host reduces to null through NullIfEmpty, the system NOC address is used
        /// instead; otherwise the AOC domain host wins over the configured address.
        /// </summary>
        public string CurrentSystemNoc => AocDomainSetting.current_host.NullIfEmpty() ?? SystemNoc.Address;
        /// <summary>
        /// True when the host picked by CurrentSystemNoc appears in the AOC domain host list.
        /// </summary>
        public bool IsAocDomainHost => AocDomainSetting.aoc_domain.hosts.Contains(CurrentSystemNoc);
        public bool AutoRetry { get; set; }

        public string ClientNocVerPath { get; private set; }
        public string ClientNocVerUser { get; private set; }
        public string ClientNocVerPass { get; private set; }

        public IReadOnlyList<NocListUri> NocListUris { get; private set; }
        private static readonly Regex encFilePattern = new(@"\.(nvras)?enc", RegexOptions.Compiled);

        public RasSequence RasSeq { get; private set; }
        public string RasDesc { get; private set; }
        public string RasUuid { get; private set; }

        private byte[]? _pkcs12;

        /// <summary>
        /// Setting the certificate bytes also refreshes Thumbprint_servercert; if KeyStore cannot
        /// read them, the bytes are still kept, the previous thumbprint stays, and only a warning
        /// is logged.
        /// </summary>
        public byte[]? Pkcs12 { get => _pkcs12; set
            {
                _pkcs12 = value;
                try
                {
                    Thumbprint_servercert = KeyStore.GetCAThumbprint(value);
                }
                catch (CryptographicException ex)
                {
                    logger.Warn(ex, "Load Certfile failed. detail:");
                }
            }
        }
        /// <summary>
        /// Base path of every side file of this key: the key directory's full path joined with the
        /// sequence, to which each loader and saver appends its own suffix. Directory must be set
        /// before any load or save.
        /// </summary>
        private string Keyfileid => Path.Combine(Directory.FullName, RasSeq.ToString());

        public DirectoryInfo Directory { get; set; }

        public ReactivePropertySlim<string> PrevConnDate { get; }
        IReactiveProperty<string> IRasKey.PrevConnDate => PrevConnDate;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public string? Thumbprint_servercert { get;private set; }

        protected RasKey()
        {
            // DistinctUntilChanged suppresses repeated equal dates, and
            // RaiseLatestValueOnSubscribe hands each new subscriber the current value at once,
            // starting from an empty string.
            PrevConnDate = new ReactivePropertySlim<string>(string.Empty, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        }

        /// <summary>
        /// Each subdirectory is checked for a *.key file. The key built from that file then has its
        /// side files loaded. A subdirectory without a .key file is skipped, and one that throws
        /// while loading is logged and skipped, so one bad key does not block the rest. A missing
        /// keyDir yields an empty list.
        /// </summary>
        public static IList<IRasKey> LoadKeys(DirectoryInfo keyDir)
        {
            if (!keyDir.Exists)
            {
                logger.Warn("key directory not exists. dir:" + keyDir.FullName);
                return new List<IRasKey>();
            }

            IList<IRasKey> keys = new List<IRasKey>();
            foreach (var dir in keyDir.EnumerateDirectories())
            {
                if (dir.Exists)
                {
                    // Only the first match is used when a directory holds several .key files;
                    // enumeration order decides which one.
                    var keyfile = dir.EnumerateFiles("*.key").FirstOrDefault();
                    if (keyfile is not null)
                    {
                        try
                        {
                            var key = LoadFromZipFile(keyfile);
                            key.LoadSettingFiles();

                            keys.Add(key);
                        }catch (Exception ex)
                        {
                            logger.Warn(ex, "Load Setting Error. dir:" + dir.FullName);
                        }

                    }
                }
            }
            return keys;
        }


        /// <summary>
        /// client_noc_ver must have at least three comma-separated parts (path, user, password) and
        /// switch-term at least two, or the array indexing below throws and no key is built.
        /// </summary>
        private static RasKey ParseConfig(string str, DirectoryInfo directory)
        {
            logger.Debug("keyinfo parsed. dir:" + directory?.FullName);

            var dict = RasConfig.ParseKConfigText(str);
            var ras_seq = dict["ras_seq"];
            var noc_ver_splited = dict["client_noc_ver"].Split(',');
            var systemNoc = new SystemNocSetting();
            systemNoc.Parse(dict["system-noc"]);
            // switch-term is read as retry,interval: "3,90" gives 3 retries and interval 90, while
            // "x,90" falls back to 1 retry. switch-noc is tab-separated, one NOC URI per entry, in
            // primary-then-secondary order.
            var switch_term = dict["switch-term"].Split(',');

            var nocList = dict["switch-noc"].Split('\t').Select(NocListUri.Parse).ToArray();

            return new RasKey()
            {
                Directory = directory,
                RasSeq = new(ras_seq),
                ras_type = dict["ras_type"],
                RasDesc = dict["ras_desc"],
                RasUuid = dict["ras_uuid"],
                noc_ver = dict["noc-ver"],
                NocName = dict["noc-name"],
                ClientNocVerPath = noc_ver_splited[0],
                ClientNocVerUser = noc_ver_splited[1],
                ClientNocVerPass = noc_ver_splited[2],
                SystemNoc = systemNoc,
                NocListUris = nocList,
                switch_term_retry = int.TryParse(switch_term[0], out var retry) ? retry : 1,
                switch_term_interval = int.TryParse(switch_term[1], out var interval) ? interval : 60
            };
        }

        /// <summary>
        /// Reads the side files from the Keyfileid base path; the .secret file is decoded with
        /// RasSeq and RasUuid, so those must already be set. The .ccf file has no fallback, so a
        /// missing one throws and LoadKeys drops the key. A missing .wgkeys file leads to a fresh
        /// keypair that is saved at once, and any failure in generating or saving it is ignored.
        /// </summary>
        public void LoadSettingFiles()
        {
            Noc = LoadJsonSettingFile<NocSetting>(Keyfileid + ".noc");

            SystemNoc = LoadJsonSettingFile<SystemNocSetting>(Keyfileid + ".nocsetting");
            AocDomainSetting = LoadJsonSettingFile<AocDomainSetting>(Keyfileid + ".AocDomainSetting");
            ConnectOption = LoadJsonSettingFile<ConnectOption>(Keyfileid + ".setting");
            SecretParams = SecretParams.Load(Keyfileid + ".secret", RasSeq.ToString(), RasUuid);
            Pkcs12 = File.ReadAllBytes(Keyfileid + ".ccf");
            LboSetting = LoadJsonSettingFile<LboSetting>(Keyfileid + ".LboSetting");

            var wgkeypath = new FileInfo(Keyfileid + ".wgkeys");
            if (wgkeypath.Exists)
            {
                using var reader = wgkeypath.OpenText();
                Keypair = JsonSerializer.Deserialize<Keypair>(reader.ReadToEnd());
            }
            else
            {
                try
                {
                    Keypair = Keypair.Generate();
                    SaveWgKeypair();
                }
                catch { }
            }
        }

        /// <summary>
        /// A file holding malformed JSON is deleted and replaced by default settings, so the next
        /// save writes a valid file; other exceptions, such as I/O errors, propagate to the caller.
        /// </summary>
        private static T LoadJsonSettingFile<T>(string path) where T : BaseSetting, new()
        {
            try
            {
                return BaseSetting.Load<T>(path);
            }
            catch(JsonException ex)
            {
                logger.Warn(ex, "BaseSetting.Load error. Delete file:{0}", path);
                new FileInfo(path).DeleteForce();
            }
            return new T();
        }

        /// <summary>
        /// Builds a comma-separated listing of the key's fields through RasInfo; the certificate
        /// appears only as a SHA-1 digest string and is left out when no certificate is set.
        /// </summary>
        public string Dump()
        {
            var builder = new RasInfo(",");

            builder.AppendLine("system_noc_address", SystemNoc.Address);
            builder.AppendLine("system_noc_p_port", SystemNoc.PrimaryPort);
            builder.AppendLine("system_noc_s_port", SystemNoc.SecondaryPort);
            builder.AppendLine("system_noc_success_port", SystemNoc.SuccessPort);

            builder.AppendLine($"client_noc_ver_path", ClientNocVerPath);
            builder.AppendLine($"client_noc_ver_user", ClientNocVerUser);
            builder.AppendLine($"client_noc_ver_pass", ClientNocVerPass);

            builder.AppendLine($"switch_term_interval", switch_term_interval);
            builder.AppendLine($"switch_term_retry", switch_term_retry);

            builder.AppendLine("ras_type", ras_type);
            builder.AppendLine("ras_seq", RasSeq);
            builder.AppendLine("ras_desc", RasDesc);
            builder.AppendLine("ras_uuid", RasUuid);
            if (Pkcs12 is not null)
            {
                builder.AppendLine("pkcs12", RasEnc.Sha1String(Pkcs12));
            }
            builder.AppendLine("password", SecretParams.Password);
            builder.AppendLine("keyfileid", Keyfileid);

            builder.AppendLine("encver", Noc.Encver);
            builder.AppendLine("con_hash", Noc.ConHash);
            builder.AppendLine("last_con_address", Noc.LastConAddress);
            builder.AppendLine("this_con_address", Noc.ThisConAddress);
            builder.AppendLine("last_con_date", Noc.LastConnDate);
            builder.AppendLine("last_con_date", Noc.LastConnDate);
            builder.AppendLine("vpn_address", Noc.VpnAddress);

            return builder.ToString();
        }

        /// <summary>
        /// Re-reads every side file from disk, replacing in-memory settings with what is stored.
        /// </summary>
        public void Reload()
        {
            this.LoadSettingFiles();
        }

        public static IRasKey LoadNvRasKeyFile(FileInfo nvraskey, IDataPath datapath)
        {
            return LoadNvRasKeyData(Domain.NvRasKey.ReadFile(nvraskey), datapath);
        }
        /// <summary>
        /// Builds a key under dataPath.KeyDir/&lt;id&gt; with a newly generated keypair; the third
        /// item of RasProperty is discarded. Nothing is written here, so RegisterFiles must run to
        /// persist the key.
        /// </summary>
        public static IRasKey LoadNvRasKeyData(Domain.NvRasKey nvraskey, IDataPath dataPath)
        {
            var (id, desc, _, type, uuid) = nvraskey.RasProperty;
            var key = new RasKey()
            {
                Directory = new DirectoryInfo(Path.Combine(dataPath.KeyDir.FullName, id)),
                RasSeq = new(id),
                RasDesc = desc,
                ras_type = type,
                RasUuid = uuid,


                noc_ver = nvraskey.Noc.Ver,
                NocName = nvraskey.Noc.Name,
                Keypair = Keypair.Generate(),
            };
            (key.ClientNocVerPath, key.ClientNocVerUser, key.ClientNocVerPass) = nvraskey.ClientNocVer;

            var (host, port, secondaryPort) = nvraskey.SystemNoc;
            // The success port is set to -1 here, as in FromRasKeyCore.
            key.SystemNoc = new(host, port, secondaryPort, -1);
            var (nocs, retry, interval) = nvraskey.SwitchNoc;
            key.switch_term_retry = retry;
            key.switch_term_interval = interval;
            key.NocListUris = nocs.Select(a => new NocListUri(a.Item1, a.Item2, a.Item3)).ToArray();
            return key;
        }

        /// <summary>
        /// The .noc group goes first because SaveNocSettings creates the directory that the later
        /// writes need. LboSetting is not part of this set. The result is always true, so failures
        /// show up only as exceptions.
        /// </summary>
        public bool RegisterFiles()
        {
            this.SaveNocSettings();
            this.SaveSecret();
            this.SaveKeySetting();
            this.SavePkcs12();
            this.SaveWgKeypair();

            return true;
        }
        public void SaveNocSettings()
        {
            Directory.Create();
            Noc.Save(Keyfileid + ".noc");
            SystemNoc.Save(Keyfileid + ".nocsetting");
            AocDomainSetting.Save(Keyfileid + ".AocDomainSetting");
        }
        private void SaveSecret()
        {
            SecretParams.Save(Keyfileid + ".secret", RasSeq.ToString(), RasUuid);
        }
        public void SaveKeySetting()
        {
            ConnectOption.Save(Keyfileid + ".setting");
        }
        private void SavePkcs12()
        {
            // Pkcs12 must be non-null here, since File.WriteAllBytes rejects a null array.
            File.WriteAllBytes(Keyfileid + ".ccf", Pkcs12);
        }
        private void SaveWgKeypair()
        {
            // FileMode.Create truncates an existing file, so the saved keypair fully replaces the
            // previous one.
            using var stream = new FileStream(Keyfileid + ".wgkeys", FileMode.Create);
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions() { Indented = true, SkipValidation = true });
            JsonSerializer.Serialize(writer, Keypair);
        }
        public void SaveLboSetting()
        {
            // LboSetting is nullable, so it must be set before this is called.
            LboSetting.Save(Keyfileid + ".LboSetting");
        }

        /// <summary>
        /// Deletes the key directory recursively with all its side files; a directory that is
        /// already gone also counts as success, so the result is always true.
        /// </summary>
        public bool Remove()
        {
            if (!Directory.Exists)
            {
                return true;
            }
            Directory.Delete(true);
            return true;
        }

        /// <summary>
        /// The first NOC URI is the primary and the second the secondary: a one-entry list gives
        /// that entry for primary and null for secondary, and an empty list gives null for both.
        /// </summary>
        public NocListUri? GetNoclist(bool secondary)
        {
            if (NocListUris.Count == 0)
            {
                return null;
            }
            if (secondary)
            {
                if (NocListUris.Count <= 1)
                {
                    return null;
                }
                return NocListUris[1];
            }

            return NocListUris[0];
        }
        /// <summary>
        /// data must contain con_hash and cert_key. cert_key is URL-decoded and then Base64-decoded
        /// into the certificate, and assigning it also sets the thumbprint. Retry and interval are
        /// fixed at 5 and 120 here, unlike the fallbacks in ParseConfig.
        /// </summary>
        public static RasKey FromRasKeyCore(in RasKeyCore keyCore, in SystemNocInfo noc, string secret, IReadOnlyDictionary<string, string> data, DirectoryInfo directory)
        {
            return new()
            {
                Directory = directory,
                RasSeq = keyCore.RasSequence,
                RasDesc = keyCore.RasDesc,
                RasUuid = keyCore.RasUuid.ToString(),
                ClientNocVerPath = keyCore.NocVerPath,
                ClientNocVerUser = keyCore.NocVerUser,
                ClientNocVerPass = keyCore.NocVerPass,
                SystemNoc = new(noc.Host, noc.PrimaryPort, noc.SecondaryPort, -1),
                Noc = new() { ConHash = data["con_hash"] },
                SecretParams = new() { RasSecret = secret },
                Pkcs12 = System.Convert.FromBase64String(Web.HttpUtility.UrlDecode(data["cert_key"])),
                Keypair = Keypair.Generate(),
                NocListUris = keyCore.NocListUris,
                switch_term_retry = 5,
                switch_term_interval = 120
            };
        }
    }
}
