/*
 * Tests DnsFilterWatcher's static file helpers. SaveConfig writes config.json in the machine's
 * real DNS filter folder, so that test keeps any existing file and restores it, then removes only
 * the folders it created. ReadDohFiles reads a .dohkey zip and an encrypted .secret file from a
 * temporary folder.
 */
using System.Text.Json;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Tests.Updater;
using ALTEVEL.Win.Service;

namespace ALTEVEL.Tests.Service
{
    public class DnsFilterWatcherTests
    {
        [Fact]
        public void SaveConfigWritesConfigJsonThatReadsBack()
        {
            var dir = DnsFilterWatcher.GetDnsFilterDirectory();
            var file = Path.Combine(dir, "config.json");
            var parent = Path.GetDirectoryName(dir)!;
            // Records the outermost folder that did not exist, the parent before the folder, so
            // cleanup deletes exactly what the test made. It is null when both already existed.
            var created = !Directory.Exists(parent) ? parent : !Directory.Exists(dir) ? dir : null;
            Directory.CreateDirectory(dir);
            var old = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                var config = new DnsFilterConfig()
                {
                    TenantName = "tenant", DohId = 7, IsOldVersion = false, UseDnsFilter = true,
                    LastUpdated = new DateTimeOffset(2024, 5, 6, 12, 0, 0, TimeSpan.FromHours(9)),
                    EntryPointAddress = "127.0.0.1|::1",
                };
                DnsFilterWatcher.SaveConfig(config);

                var json = File.ReadAllText(file);
                Assert.Contains("\"entrypoint_address\"", json);
                // Equality over the whole config shows every field survives the JSON, including
                // the +9 hour offset.
                Assert.Equal(config, JsonSerializer.Deserialize<DnsFilterConfig>(json));
            }
            finally
            {
                if (old is not null) File.WriteAllBytes(file, old);
                else File.Delete(file);
                if (created is not null) Directory.Delete(created, true);
            }
        }

        [Fact]
        public void ReadDohFilesReadsKeyAndDecryptsSecret()
        {
            using var data = new TempDataPath();
            var dir = data.Root.FullName;
            var uuid = Guid.NewGuid();
            KeyFiles.WriteKeyZip(Path.Combine(dir, "tenant_7.dohkey"),
                $"tenant_name=tenant\ndoh_id=7\ndoh_uuid={uuid}\nsystem_noc_address=localhost\nsystem_noc_p_port=8443\n", "doh.enc");
            // The secret is encrypted with the key's doh_uuid, so reading it back needs that same
            // uuid from the key file.
            new DohSecret("doh-secret").EncryptWriteFile(Path.Combine(dir, ".secret"), uuid);

            // The tenant and doh id select the tenant_7.dohkey file.
            var (key, secret) = DnsFilterWatcher.ReadDohFiles(dir, "tenant", 7);

            Assert.Equal("doh-secret", secret);
            Assert.Equal(("localhost", 8443, 7), (key.SystemNocAddress, key.SystemNocPrimaryPort, key.DohId));
            // Doh id 8 has no matching file, so FileNotFoundException is thrown.
            Assert.Throws<FileNotFoundException>(() => DnsFilterWatcher.ReadDohFiles(dir, "tenant", 8));
        }
    }
}
