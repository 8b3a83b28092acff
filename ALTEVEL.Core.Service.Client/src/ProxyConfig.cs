namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// HTTP proxy that OpenVPN goes through. NTLM authentication if Domain is set, else Basic.
/// </summary>
public class ProxyConfig
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? User { get; set; }
    public string? Domain { get; set; }
    public string PlainPassword { get; set; } = string.Empty;
}
