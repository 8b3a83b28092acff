namespace ALTEVEL.Core.Service.Client.Win32;

/// <summary>
/// Address families from ws2def.h (same values as System.Net.Sockets.AddressFamily).
/// </summary>
internal static class GENERIC
{
    public const int AF_INET = 2;
    public const int AF_INET6 = 23;
}
