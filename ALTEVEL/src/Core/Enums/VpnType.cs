namespace ALTEVEL.Core.Enums
{
    /// <summary>
    /// 接続に使うトンネルの種類。Auto は OpenVpn, OpenVpnTun, WireGuard, IKEv2 の順に試す。
    /// </summary>
    public enum VpnType
    {
        Auto,
        WireGuard,
        IKEv2,
        OpenVpn,
        OpenVpnTun,
    }
}
