namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// The contract data of a key file, before the key is initialised at the NOC.
    /// </summary>
    public record RasKeyCore(RasSequence RasSequence, string RasDesc, string RasUuid, string RasOwnerId,
        string NocVerPath, string NocVerUser, string NocVerPass, IReadOnlyList<NocListUri> NocListUris);
}
