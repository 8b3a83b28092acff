namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// A key as the lists show it.
    /// </summary>
    public record RasKeyViewInfo(RasSequence RasSeq, string Description);
}
