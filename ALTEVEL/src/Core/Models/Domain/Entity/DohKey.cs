using ALTEVEL.Win.Updater;

namespace ALTEVEL.Core.Models.Domain.Entity
{
    /// <summary>
    /// A ".dohkey" file (DNS フィルタの鍵): a key zip like a RAS key, whose config holds tenant_name,
    /// doh_id, doh_uuid, system_noc_address, system_noc_p_port and, when issued for a contract,
    /// owner_seq.
    /// </summary>
    public class DohKey
    {
        public string? TenantName { get; private init; }
        public int DohId { get; private init; }
        public string DohUuid { get; private init; } = string.Empty;
        public string? OwnerSeq { get; private init; }
        public string SystemNocAddress { get; private init; } = string.Empty;
        public int SystemNocPrimaryPort { get; private init; }

        public static DohKey LoadFromZipFile(string path)
        {
            var dict = RasConfig.ParseKConfigText(RasKey.ReadZipConfigText(new FileInfo(path)));
            return new DohKey()
            {
                TenantName = dict["tenant_name"],
                DohId = int.Parse(dict["doh_id"]),
                DohUuid = dict["doh_uuid"],
                OwnerSeq = dict.GetValueOrDefault("owner_seq"),
                SystemNocAddress = dict["system_noc_address"],
                SystemNocPrimaryPort = int.Parse(dict["system_noc_p_port"]),
            };
        }
    }
}
