namespace ALTEVEL.Core.Enums
{
    /// <summary>
    /// OpenVPN の仮想アダプタの種類
    /// </summary>
    public enum DevType
    {
        TAP,
        TUN,
    }
}
