/*
 * Reads one key's older storage and rewrites it as the newer side files. load first checks that
 * the .key and .ccf files exist. It then decrypts the zipped config to get ras_seq, ras_uuid and
 * the system NOC text. loadSetting either reads the .noc, .nocsetting, .secret and .setting files,
 * when .setting exists, or decodes the .reg file and writes those files from it. RasSeq and
 * RasUuid from the zip step form the key for the .reg and .secret data, so the steps must run in
 * this order.
 */
using ALTEVEL.Core.Extensions;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Entity;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace ALTEVEL.Win.Updater
{
    internal class RasKeyUpdater
    {
        public string RasSecret { get; set; } = string.Empty;
        public string SystemNocAddress { get; private set; }
        /// <summary>
        /// Port defaults stay until a .nocsetting file or parseSystem_noc replaces them; the
        /// success port stays -1 when no port field is read.
        /// </summary>
        private int system_noc_p_port = 443;
        private int system_noc_s_port = 24430;
        private int system_noc_success_port = -1;
        private string password = string.Empty;
        private string noc_ver;
        private string vpn_type = string.Empty;
        private string system_noc;

        public int Encver { get; set; } = 1;

        public string ConHash { get; set; } = string.Empty;

        public string LastConAddress { get; set; } = string.Empty;

        public string LastConnDate { get; set; } = string.Empty;
        public string VpnAddress { get; set; } = string.Empty;

        public string RasSeq { get; private set; }
        public string RasUuid { get; private set; }

        public bool Autostart { get; set; }
        public bool Autoconnect { get; set; }
        private AocDomainSetting _aocDomainSetting = new();
        public AocDomainSetting AocDomainSetting { get => _aocDomainSetting; set
            {
                _aocDomainSetting = value ?? new AocDomainSetting();
            }
        }

        /// <summary>
        /// Returns false when either file is missing, when no zip entry yields a config, or when
        /// any later step throws; no exception leaves this method. loadSetting may already have
        /// written some files before a failure.
        /// </summary>
        public bool load(string keyfileid)
        {
            try
            {
                var file = keyfileid + ".key";

                if (!File.Exists(file))
                {
                    return false;
                }

                var pkcs12 = keyfileid + ".ccf";
                if (!File.Exists(pkcs12))
                {
                    return false;
                }

                if (!loadZipKey(file))
                {
                    return false;
                }

                loadSetting(keyfileid);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool loadZipKey(string filename)
        {
            var result = false;

            // Entries are extracted into a fixed decode folder under the Temp environment
            // variable; it is wiped first because ExtractToFile without overwrite throws when the
            // target file already exists.
            string tmpDir = System.Environment.GetEnvironmentVariable("Temp") + "\\decode";
            ZipArchive archive = null;
            try
            {
                if (Directory.Exists(tmpDir))
                {
                    Directory.Delete(tmpDir, true);
                }
                Directory.CreateDirectory(tmpDir);
                archive = ZipFile.OpenRead(filename);
                foreach (var entry in archive.Entries)
                {
                    // Only entry names containing .enc or .nvrasenc are treated as encrypted
                    // configs; other entries are skipped.
                    if (entry.Name.IndexOf(".enc") >= 0 || entry.Name.IndexOf(".nvrasenc") >= 0)
                    {
                        // decode
                        string outpath = tmpDir + "\\" + entry.Name;
                        var LastWriteTime = entry.LastWriteTime;
                        // The entry's last-write date is written as four-digit year, two-digit
                        // month and two-digit day run together, so day 9 of month 3 ends in 0309.
                        // Together with the entry name, this date string forms the decryption key.
                        var sent_date = LastWriteTime.Year.ToString("0000") + LastWriteTime.Month.ToString("00") + LastWriteTime.Day.ToString("00"); ;
                        entry.ExtractToFile(outpath);
                        var encdata = File.ReadAllBytes(outpath);
                        if (parseConfig(encdata, entry.Name, sent_date))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any error, including a decryption or parse failure rethrown by parseConfig,
                // makes the whole read return false instead of moving on to the next entry.
                return false;
            }
            finally
            {
                try
                {
                    archive?.Dispose();
                }
                catch (Exception)
                {

                }
                // Runs even after success, so the decrypted files never stay on disk. The archive
                // is closed first, so a failed delete does not leave the key file open.
                Directory.Delete(tmpDir, true);
            }

            return result;
        }
        /// <summary>
        /// An empty parse result returns false so the caller tries the next entry. system_noc is
        /// taken from the config only when noc-ver is present and no value has been set yet, so an
        /// earlier value is kept.
        /// </summary>
        private bool parseConfig(byte[] encdata, string name, string date)
        {
            bool result = false;
            try
            {
                var datakey = ALTEVEL.Core.Models.RasEnc.GetNvraskeyDecodeMixkey(name, date);
                var keydata = ALTEVEL.Core.Models.RasEnc.Decrypt(datakey, encdata);

                var dict = RasConfig.ParseKConfigText(Encoding.UTF8.GetString(keydata, 0, keydata.Length));
                if (dict.Any())
                {
                    RasSeq = dict["ras_seq"];
                    RasUuid = dict["ras_uuid"];
                    noc_ver = dict["noc-ver"];
                    if (noc_ver is not null && system_noc is null)
                    {
                        system_noc = dict["system-noc"];
                    }
                    result = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// The presence of the .setting file decides the storage form. With it, the newer files are
        /// read. Without it, the older .reg data is decoded and the newer files, including
        /// .setting, are written from it, so the next load takes the first branch.
        /// </summary>
        protected void loadSetting(string fileid)
        {
            try
            {
                if (hasNewSetting(fileid))
                {
                    loadNoc(fileid);
                    loadSecret(fileid);
                    loadKeySetting(fileid);
                }
                else
                {
                    loadRegistryExec(fileid + ".reg");
                    saveNocByFileid(fileid);
                    saveSecretByFileid(fileid);
                    saveKeySettingByFileid(fileid);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Decodes the .reg text with the RasSeq/RasUuid key into a comma-separated list read by
        /// position: 2 secret, 3 password, 4 connection hash, 5 last connection date, 6 system NOC
        /// address, 7 port info, 8 last address, 9 vpn type, 10 encver, 11 vpn address. Positions 0
        /// and 1 are not read, and a shorter list leaves later fields at their current values.
        /// </summary>
        private void loadRegistryExec(string filename)
        {
            string decoded = null;
            try
            {
                byte[] enc = File.ReadAllBytes(filename);
                var base64 = Encoding.UTF8.GetString(enc);
                decoded = RasEnc.DecryptDecode(RasEnc.GetRegistryEncodeKey(RasSeq, RasUuid), base64);

                var values = decoded.Split(',');
                if (values != null)
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (i == 2)
                        {
                            RasSecret = values[i];
                        }
                        if (i == 3)
                        {
                            password = values[i];
                        }
                        if (i == 4)
                        {
                            ConHash = values[i];
                        }
                        if (i == 5)
                        {
                            LastConnDate = values[i];
                        }
                        if (i == 6)
                        {
                            SystemNocAddress = values[i];
                            if (values[i]?.Length > 0)
                            {
                                system_noc = values[i];
                            }
                        }
                        // A non-empty port field is appended to the host, so host h and field
                        // 8443-443 give h:8443-443. The part before the first dash becomes the
                        // success port (8443), and parseSystem_noc then splits the ports from the
                        // combined text. A non-numeric part makes int.Parse throw, which load
                        // turns into false.
                        if (i == 7 && values[i].Length > 0)
                        {
                            if (system_noc != null && system_noc.Length > 0)
                            {
                                system_noc = system_noc + ":" + values[i];
                            }
                            var portinfo = values[i].Split('-');
                            if (portinfo != null && portinfo.Length > 0)
                            {
                                system_noc_success_port = int.Parse(portinfo[0]);
                            }
                            parseKeySystem_noc();
                        }
                        // Until an address is known, each position re-parses the current
                        // system_noc text, so the address from the zip config is in place until
                        // position 6 overwrites it.
                        if (SystemNocAddress == null || SystemNocAddress.Length == 0)
                        {
                            parseKeySystem_noc();
                        }
                        if (i == 8)
                        {
                            LastConAddress = values[i];
                        }
                        if (i == 9)
                        {
                            vpn_type = values[i];
                        }
                        if (i == 10)
                        {
                            // encver must be an integer, or int.Parse throws and the whole load
                            // fails.
                            Encver = int.Parse(values[i]);
                        }
                        if (i == 11)
                        {
                            VpnAddress = values[i];
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected bool hasNewSetting(string fileid)
        {
            if (File.Exists(fileid + ".setting"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the plain-text .noc file; target_ip maps to VpnAddress, and encver keeps its
        /// current value as the default. Any error, including a missing file, is swallowed;
        /// .nocsetting is then not read either, because loadNocSetting runs only after the .noc
        /// fields.
        /// </summary>
        private void loadNoc(string fileid)
        {
            string filename = fileid + ".noc";
            var config = new KConfig();
            try
            {
                config.parse(File.ReadAllText(filename));
                ConHash = config.getParameter("con_hash", string.Empty);
                LastConnDate = config.getParameter("last_con_date", string.Empty);
                LastConAddress = config.getParameter("last_con_address", string.Empty);
                VpnAddress = config.getParameter("target_ip", string.Empty);
                vpn_type = config.getParameter("vpn_type", string.Empty);
                Encver = config.getParameterInt("encver", Encver);

                loadNocSetting(fileid);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Unlike parseSystem_noc, all three ports fall back to 443 here, including the secondary
        /// and success ports. Errors are ignored, leaving earlier values in place.
        /// </summary>
        private void loadNocSetting(string fileid)
        {
            string filename = fileid + ".nocsetting";
            var config = new KConfig();
            try
            {
                config.parse(File.ReadAllText(filename));
                system_noc = config.getParameter("system_noc", string.Empty);
                SystemNocAddress = config.getParameter("system_noc_address", string.Empty);
                system_noc_p_port = config.getParameterInt("system_noc_p_port", 443);
                system_noc_s_port = config.getParameterInt("system_noc_s_port", 443);
                system_noc_success_port = config.getParameterInt("system_noc_success_port", 443);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// The .secret file uses the same RasSeq/RasUuid key as the .reg file; unlike the .noc
        /// readers, a failure here propagates and makes load return false.
        /// </summary>
        private void loadSecret(string fileid)
        {
            string filename = fileid + ".secret";
            var config = new KConfig();
            try
            {
                string decoded = RasEnc.DecryptDecode(RasEnc.GetRegistryEncodeKey(RasSeq, RasUuid), File.ReadAllText(filename));
                config.parse(decoded);

                RasSecret = config.getParameter("ras_secret", string.Empty);
                password = config.getParameter("password", string.Empty);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Removes the old .noc file, then writes the current values as plain text, then writes
        /// .nocsetting and the AOC domain JSON. Null strings are stored as empty values.
        /// </summary>
        private void saveNocByFileid(string fileid)
        {
            string filename = fileid + ".noc";
            DeleteForce(filename);
            KConfig config = new KConfig();
            config.put("con_hash", ConHash ?? string.Empty);
            config.put("last_con_date", LastConnDate ?? string.Empty);
            config.put("last_con_address", LastConAddress ?? string.Empty);
            config.put("target_ip", VpnAddress ?? string.Empty);
            config.put("vpn_type", vpn_type ?? string.Empty);
            config.put("encver", Encver);
            try
            {
                File.WriteAllBytes(filename, Encoding.UTF8.GetBytes(config.ConfigInfo()));

                saveNocSettingByFileid(fileid);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void saveNocSettingByFileid(string fileid)
        {
            string filename = fileid + ".nocsetting";
            DeleteForce(filename);
            KConfig config = new KConfig();
            // Stores both the combined host:ports text and the split address and ports, so
            // loadNocSetting can restore either form.
            config.put("system_noc", system_noc ?? string.Empty);
            config.put("system_noc_address", SystemNocAddress ?? string.Empty);
            config.put("system_noc_p_port", system_noc_p_port);
            config.put("system_noc_s_port", system_noc_s_port);
            config.put("system_noc_success_port", system_noc_success_port);

            var config_org = new KConfig();
            config_org.Load(string.Empty, filename);

            if (!File.Exists(filename) || !config.ConfigInfo().Equals(config_org.ConfigInfo()))
            {
                try
                {
                    File.WriteAllBytes(filename, Encoding.UTF8.GetBytes(config.ConfigInfo()));
                }
                catch (Exception)
                {
                }
            }

            // The AOC domain setting goes to the same .AocDomainSetting path that RasKey reads, as
            // indented JSON; write errors are ignored.
            var json = JsonSerializer.Serialize(AocDomainSetting, new JsonSerializerOptions() { WriteIndented = true });
            var filename_json = fileid + ".AocDomainSetting";
            try
            {
                File.WriteAllBytes(filename_json, Encoding.UTF8.GetBytes(json));
            }
            catch (Exception)
            {
            }

        }
        /// <summary>
        /// Stores the secret and password as key/value text encrypted with the RasSeq/RasUuid key,
        /// the inverse of loadSecret; errors propagate to the caller.
        /// </summary>
        public void saveSecretByFileid(string fileid)
        {
            string filename = fileid + ".secret";
            DeleteForce(filename);
            KConfig config = new KConfig();
            config.put("ras_secret", RasSecret);
            config.put("password", password);
            try
            {
                string enc = RasEnc.EncryptEncode(RasEnc.GetRegistryEncodeKey(RasSeq, RasUuid), config.ConfigInfo());
                File.WriteAllBytes(filename, Encoding.UTF8.GetBytes(enc));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Autostart and Autoconnect come from isSpecified on the autostart and reconnect keys; a
        /// missing or unreadable file propagates as an exception.
        /// </summary>
        private void loadKeySetting(string fileid)
        {
            string filename = fileid + ".setting";
            var config = new KConfig();
            try
            {
                string decoded = File.ReadAllText(filename);

                config.parse(decoded);
                Autostart = config.isSpecified("autostart");
                Autoconnect = config.isSpecified("reconnect");
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the autostart and reconnect keys that loadKeySetting reads; this file's existence
        /// is also what hasNewSetting uses to pick the newer storage form.
        /// </summary>
        public void saveKeySettingByFileid(string fileid)
        {
            string filename = fileid + ".setting";
            DeleteForce(filename);
            KConfig config = new KConfig();
            config.put("autostart", Autostart);
            config.put("reconnect", Autoconnect);
            try
            {
                File.WriteAllBytes(filename, Encoding.UTF8.GetBytes(config.ConfigInfo()));
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void parseKeySystem_noc()
        {
            this.parseSystem_noc(this.system_noc);
        }

        /// <summary>
        /// With no colon, the whole text is the host, the primary port is 443 and the secondary -1.
        /// Ports are comma-separated, or dash-separated when a dash is present, and a single port
        /// sets only the secondary, leaving the primary at 443. When the secondary equals the
        /// success port, the two are swapped: h:443,8443 with success port 8443 gives primary 8443
        /// and secondary 443.
        /// </summary>
        public void parseSystem_noc(string system_noc)
        {
            this.system_noc = system_noc;
            var infos = system_noc.Split(':');
            if (infos.Length < 2)
            {
                SystemNocAddress = system_noc;
                system_noc_p_port = 443;
                system_noc_s_port = -1;
                return;
            }

            SystemNocAddress = infos[0];
            var ports = infos[1].Split(',');
            if (infos[1].IndexOf("-") >= 0)
            {
                ports = infos[1].Split('-');
            }

            int p_port = 443;
            int s_port = 443;
            if (ports.Length < 2)
            {
                s_port = int.Parse(ports[0]);
            }
            else
            {

                p_port = int.Parse(ports[0]);
                s_port = int.Parse(ports[1]);
            }

            if (s_port == system_noc_success_port)
            {
                system_noc_p_port = s_port;
                system_noc_s_port = p_port;
            }
            else
            {
                system_noc_p_port = p_port;
                system_noc_s_port = s_port;
            }

        }

        /// <summary>
        /// Clears the target file through the DeleteForce extension before each rewrite of a side
        /// file.
        /// </summary>
        private static void DeleteForce(string filePath)
        {
            new FileInfo(filePath).DeleteForce();
        }
    }
}
