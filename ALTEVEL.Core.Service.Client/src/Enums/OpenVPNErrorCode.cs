/*
 * Lists the OpenVPN failure kinds as fixed integers, with None as zero and Other as one.
 */
namespace ALTEVEL.Core.Service.Client.Enums;

public enum OpenVPNErrorCode
{
    None = 0,
    TcpConnectionFailed = 124,
    TlsSessionFailed = 125,
    Proxy2AGFailed = 126,
    ProxyConnectionFailed = 127,
    Other = 1,
}
