using ALTEVEL.Core.Models.Entity;

namespace ALTEVEL.Win.Updater
{
    public partial class RasKey
    {
        /// <summary>
        /// The contract data of the key (the owner id is not kept in an installed key).
        /// </summary>
        public RasKeyCore KeyCore => new(RasSeq, RasDesc, RasUuid, string.Empty, ClientNocVerPath, ClientNocVerUser, ClientNocVerPass, NocListUris);
    }
}
