/*
 * Tests RasKey installation and loading. A .nvraskey zip built from Config is loaded, given a
 * generated PKCS#12 and secrets, added to a RasKeySetting, and then read back from the key folder
 * by a fresh RasKeySetting. The tests also cover removal, a corrupt .noc file being discarded, and
 * SecretParams that load only for the sequence and uuid they were saved with.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Win.Updater;

namespace ALTEVEL.Tests.Updater
{
    public class RasKeyTests
    {
        /// <summary>
        /// system-noc gives the address, primary port 10443 and secondary port 8443. switch-noc
        /// holds two tab-separated entries, the second on port 9443.
        /// </summary>
        private const string Config = "ras_seq=1001\nras_desc=Tokyo office\nras_type=ras\n"
            + "ras_uuid=3F2B8C1E-0D4A-4E7B-9C2D-5A6B7C8D9E0F\nnoc-ver=2\nnoc-name=noc1\n"
            + "client_noc_ver=/ver,user,pass\nsystem-noc=localhost:10443,8443\nswitch-term=3,120\n"
            + "switch-noc=localhost:8443/list\tlocalhost:9443/list\n";

        /// <summary>
        /// A self-signed 2048-bit RSA certificate valid from a day ago to a day ahead, exported
        /// with its private key.
        /// </summary>
        private static byte[] Pkcs12()
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            return cert.Export(X509ContentType.Pkcs12);
        }

        /// <summary>
        /// Shared setup: it writes and loads the key file, attaches the certificate and secrets,
        /// and adds the key. It returns the in-memory key so a test can compare it with what loads
        /// from disk.
        /// </summary>
        private static IRasKey Install(TempDataPath data, RasKeySetting setting)
        {
            var file = KeyFiles.WriteKeyZip(Path.Combine(data.Root.FullName, "office.nvraskey"), Config);
            var key = RasKey.LoadNvRasKeyFile(file, data);
            key.Pkcs12 = Pkcs12();
            key.SecretParams.RasSecret = "s3cret";
            key.SecretParams.Password = "pw";
            setting.Add(key, file);
            return key;
        }

        [Fact]
        public void NvRasKeyInstalledLoadsBackFromKeyFolder()
        {
            using var data = new TempDataPath();
            var setting = new RasKeySetting(data);
            var key = Install(data, setting);
            // Add also makes the new key the selected one.
            Assert.Same(key, setting.SelectedRasKey.Value);
            Assert.True(File.Exists(Path.Combine(data.KeyDir.FullName, "1001", "1001.secret")));

            // A new RasKeySetting reads from the key folder, not from the first instance's memory.
            var loaded = Assert.Single(new RasKeySetting(data).RasKeys);
            Assert.Equal("1001", loaded.RasSeq.ToString());
            Assert.Equal("Tokyo office", loaded.RasDesc);
            Assert.Equal(("localhost", 10443, 8443), (loaded.SystemNoc.Address, loaded.SystemNoc.PrimaryPort, loaded.SystemNoc.SecondaryPort));
            Assert.Equal(("s3cret", "pw"), (loaded.SecretParams.RasSecret, loaded.SecretParams.Password));
            // GetNoclist(true) returns the second switch-noc entry, port 9443.
            Assert.Equal(9443, loaded.GetNoclist(true)!.Port);
            Assert.Equal("user", loaded.ClientNocVerUser);
            Assert.Equal(key.Thumbprint_servercert, loaded.Thumbprint_servercert);
            Assert.Equal(key.Keypair!.Public, loaded.Keypair?.Public);

            // Removing by sequence empties the list, clears the selection and deletes the folder,
            // so LoadKeys finds nothing.
            Assert.True(setting.Remove(1001));
            Assert.Empty(setting.RasKeys);
            Assert.Null(setting.SelectedRasKey.Value);
            Assert.Empty(RasKey.LoadKeys(data.KeyDir));
        }

        [Fact]
        public void BadSettingFileIsDeletedAndDefaultsUsed()
        {
            using var data = new TempDataPath();
            Install(data, new RasKeySetting(data));
            var noc = Path.Combine(data.KeyDir.FullName, "1001", "1001.noc");
            // With a corrupt .noc file the key still loads with default NOC values (ConHash null),
            // and the bad file is deleted.
            File.WriteAllText(noc, "{ not json");

            var loaded = Assert.Single(RasKey.LoadKeys(data.KeyDir));
            Assert.Null(loaded.Noc.ConHash);
            Assert.False(File.Exists(noc));
        }

        [Fact]
        public void SecretParamsWithOtherSequenceOrUuidGivesEmptyDefaults()
        {
            using var data = new TempDataPath();
            var path = Path.Combine(data.Root.FullName, "1001.secret");
            // Saved for sequence 1001 and uuid-a. Loading with either value different gives empty
            // strings instead of failing.
            new SecretParams() { RasSecret = "s3cret", Password = "pw" }.Save(path, "1001", "uuid-a");

            Assert.Equal("s3cret", SecretParams.Load(path, "1001", "uuid-a").RasSecret);
            foreach (var other in new[] { SecretParams.Load(path, "1002", "uuid-a"), SecretParams.Load(path, "1001", "uuid-b") })
            {
                Assert.Equal((string.Empty, string.Empty), (other.RasSecret, other.Password));
            }
        }
    }
}
