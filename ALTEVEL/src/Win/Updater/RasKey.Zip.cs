using ALTEVEL.Core.Models;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace ALTEVEL.Win.Updater
{
    public partial class RasKey
    {
        /// <summary>
        /// Reads an installed key: the "&lt;seq&gt;.key" zip in its key folder.
        /// </summary>
        private static RasKey LoadFromZipFile(FileInfo keyFile)
        {
            return ParseConfig(ReadZipConfigText(keyFile), keyFile.Directory!);
        }

        /// <summary>
        /// The KConfig text of a key zip: its first ".enc" or ".nvrasenc" entry, decrypted with the
        /// key made from the entry name and the entry date (yyyyMMdd).
        /// </summary>
        internal static string ReadZipConfigText(FileInfo zipFile)
        {
            using var archive = ZipFile.OpenRead(zipFile.FullName);
            var entry = archive.Entries.FirstOrDefault(e => encFilePattern.IsMatch(e.Name))
                ?? throw new InvalidDataException("No encrypted entry in the key file. file:" + zipFile.FullName);

            var date = entry.LastWriteTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            using var stream = entry.Open();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var data = RasEnc.Decrypt(RasEnc.GetNvraskeyDecodeMixkey(entry.Name, date), memory.ToArray());
            return Encoding.UTF8.GetString(data);
        }
    }
}
