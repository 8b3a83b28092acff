/*
 * Reads a key file's zipped config text into a name-to-value dictionary and copies the fields it
 * needs into immutable tuples. Any required name that is missing throws. A list field with too few
 * comma parts throws IndexOutOfRangeException.
 */
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Win.Updater;

namespace ALTEVEL.Core.Models.Domain
{
    /// <summary>
    /// A ".nvraskey" file: the same zip as an installed "&lt;seq&gt;.key".
    /// </summary>
    public class NvRasKey
    {
        public (string Id, string Desc, string OwnerId, string Type, string Uuid) RasProperty { get; private init; }
        public (string Ver, string Name) Noc { get; private init; }
        public (string Path, string User, string Pass) ClientNocVer { get; private init; }
        public (string Host, int Port, int SecondaryPort) SystemNoc { get; private init; }
        public (IReadOnlyList<(string Host, int Port, string Path)> Nocs, int Retry, int Interval) SwitchNoc { get; private init; }

        /// <summary>
        /// Throws KeyNotFoundException when the key lacks a field (ras_owner_id is optional).
        /// </summary>
        public static NvRasKey ReadFile(FileInfo file)
        {
            var dict = RasConfig.ParseKConfigText(RasKey.ReadZipConfigText(file));

            // Expects three comma-separated parts, read in order as path, user and pass.
            var nocVer = dict["client_noc_ver"].Split(',');
            var systemNoc = new SystemNocSetting();
            systemNoc.Parse(dict["system-noc"]);
            // Expects "retry,interval". A part that is not a number falls back to 1 or 60, so
            // "x,30" gives Retry 1 and Interval 30. A value with no comma throws.
            var switchTerm = dict["switch-term"].Split(',');
            // Tab-separated NOC entries, each parsed by NocListUri.Parse into host, port and path,
            // in the file's order.
            var nocs = dict["switch-noc"].Split('\t').Select(NocListUri.Parse).Select(u => (u.Host, u.Port, u.Path)).ToArray();

            return new NvRasKey()
            {
                RasProperty = (dict["ras_seq"], dict["ras_desc"], dict.GetValueOrDefault("ras_owner_id", string.Empty), dict["ras_type"], dict["ras_uuid"]),
                Noc = (dict["noc-ver"], dict["noc-name"]),
                ClientNocVer = (nocVer[0], nocVer[1], nocVer[2]),
                SystemNoc = (systemNoc.Address, systemNoc.PrimaryPort, systemNoc.SecondaryPort),
                SwitchNoc = (nocs, int.TryParse(switchTerm[0], out var retry) ? retry : 1, int.TryParse(switchTerm[1], out var interval) ? interval : 60),
            };
        }
    }
}
