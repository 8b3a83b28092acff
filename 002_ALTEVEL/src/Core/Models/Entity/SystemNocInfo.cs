namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// システム NOC の接続先。 SecondaryPort -1 means none.
    /// </summary>
    public readonly record struct SystemNocInfo(string Host, int PrimaryPort, int SecondaryPort);
}
