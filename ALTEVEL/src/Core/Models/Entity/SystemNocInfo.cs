namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// The system NOC to connect to. SecondaryPort -1 means none.
    /// </summary>
    public readonly record struct SystemNocInfo(string Host, int PrimaryPort, int SecondaryPort);
}
