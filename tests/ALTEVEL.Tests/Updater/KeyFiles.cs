using System.IO.Compression;
using ALTEVEL.Core.Models;

namespace ALTEVEL.Tests.Updater
{
    /// <summary>
    /// A data folder in the temp folder, deleted on Dispose.
    /// </summary>
    internal sealed class TempDataPath : IDataPath, IDisposable
    {
        public DirectoryInfo Root { get; } = Directory.CreateTempSubdirectory("altevel");
        public string LogDirPath => Path.Combine(Root.FullName, "logs");
        public DirectoryInfo UserDataDir => Root;
        public DirectoryInfo AppDataDir => Root;
        public string TempPath => Path.Combine(Root.FullName, "tmp");
        public string DbPath => Path.Combine(Root.FullName, "history.db");
        public DirectoryInfo KeyDir => new(Path.Combine(Root.FullName, "keys"));

        public void Dispose() => Root.Delete(true);
    }

    internal static class KeyFiles
    {
        /// <summary>
        /// Writes a key zip (.nvraskey, .key, .dohkey): one entry holding the KConfig text encrypted
        /// with the key made from the entry's name and date.
        /// </summary>
        public static FileInfo WriteKeyZip(string path, string config, string entryName = "key.nvrasenc")
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                var entry = zip.CreateEntry(entryName);
                entry.LastWriteTime = new DateTime(2024, 5, 6, 12, 0, 0);
                var key = RasEnc.GetNvraskeyDecodeMixkey(entryName, "20240506");
                using var stream = entry.Open();
                stream.Write(Convert.FromBase64String(RasEnc.EncryptEncode(key, config)));
            }
            return new FileInfo(path);
        }
    }
}
