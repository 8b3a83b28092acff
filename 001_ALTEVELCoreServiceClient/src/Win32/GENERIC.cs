namespace ALTEVEL.Core.Service.Client.Win32
{
    /// <summary>
    /// ws2def.h のアドレスファミリー (System.Net.Sockets.AddressFamily と同じ値)。
    /// </summary>
    internal static class GENERIC
    {
        public const int AF_INET = 2;
        public const int AF_INET6 = 23;
    }
}
