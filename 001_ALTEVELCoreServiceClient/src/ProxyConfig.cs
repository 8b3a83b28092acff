namespace ALTEVEL.Core.Service.Client
{
    /// <summary>
    /// OpenVPN が通す HTTP プロキシ。Domain があれば NTLM、なければ Basic 認証。
    /// </summary>
    public class ProxyConfig
    {
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
        public string? User { get; set; }
        public string? Domain { get; set; }
        public string PlainPassword { get; set; } = string.Empty;
    }
}
