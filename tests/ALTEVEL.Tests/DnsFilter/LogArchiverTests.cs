/*
 * Tests which files LogArchiver collects and how it names the zip. The Archiver subclass overrides
 * LogToZip to record the zip name and the names that EnumerateLogfiles yields, instead of writing
 * a zip. It reaches the base class's protected _data_path and EnumerateLogfiles.
 */
using ALTEVEL.Core.Models;
using ALTEVEL.Tests.Updater;

namespace ALTEVEL.Tests.DnsFilter
{
    public class LogArchiverTests
    {
        private sealed class Archiver : LogArchiver
        {
            public List<string> Collected { get; } = new();
            public string? ZipName { get; private set; }

            public Archiver(IDataPath dataPath) : base(dataPath, new UserSetting(dataPath))
            {
            }

            protected override Task LogToZip(string zipName)
            {
                ZipName = zipName;
                var root = _data_path.AppDataDir.FullName;
                // A missing folder is listed on purpose; the expected result shows it is skipped,
                // that only .log files are taken, and that subfolders such as old are not
                // searched.
                Collected.AddRange(EnumerateLogfiles([Path.Combine(root, "service"), _data_path.LogDirPath, Path.Combine(root, "missing")]).Select(x => x.Name));
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task TheLogFilesOfTheNamedFoldersGoIntoAZipNamedByDate()
        {
            using var data = new TempDataPath();
            var app = Directory.CreateDirectory(Path.Combine(data.AppDataDir.FullName, "service")).FullName;
            var user = Directory.CreateDirectory(data.LogDirPath).FullName;
            File.WriteAllText(Path.Combine(app, "service.log"), "");
            File.WriteAllText(Path.Combine(user, "client.log"), "");
            File.WriteAllText(Path.Combine(user, "notes.txt"), "");
            Directory.CreateDirectory(Path.Combine(user, "old"));
            File.WriteAllText(Path.Combine(user, "old", "nested.log"), "");
            var archiver = new Archiver(data);

            var zip = await archiver.SaveAsync(data.TempPath);

            // The zip goes into the folder passed to SaveAsync and is named logs followed by
            // today's date as yyyyMMdd.
            Assert.Equal(Path.Combine(data.TempPath, $"logs{DateTime.Today:yyyyMMdd}.zip"), zip);
            Assert.Equal(zip, archiver.ZipName);
            // Sorted first, since the order of enumeration across folders is not fixed.
            Assert.Equal(new[] { "client.log", "service.log" }, archiver.Collected.Order());
        }
    }
}
