using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Models.Entity.Response
{
    /// <summary>
    /// 管理ポータルから受け取るクライアントポリシー。
    /// A null option means the user may change it; a value locks it.
    /// </summary>
    public class PolicyResponse
    {
        [JsonPropertyName("use_force_vpn")]
        public bool UseForceVpn { get; set; }

        [JsonPropertyName("use_block_local")]
        public bool? UseBlockLocal { get; set; }

        [JsonPropertyName("use_advanced_option")]
        public bool? UseAdvancedOption { get; set; }

        [JsonPropertyName("use_http_proxy")]
        public bool? UseHttpProxy { get; set; }

        [JsonPropertyName("http_proxy")]
        public HttpProxyResponse? HttpProxy { get; set; }

        /// <summary>
        /// Hex SHA-256 of the owner password, which lifts forced VPN.
        /// </summary>
        [JsonPropertyName("owner_password_hash")]
        public string? OwnerPasswordHash { get; set; }

        /// <summary>
        /// Global addresses from which forced VPN is not applied.
        /// </summary>
        [JsonPropertyName("excluded_global_ips")]
        public List<string> ExcludedGlobalIps { get; set; } = new();

        /// <summary>
        /// The machine's global address as the portal saw the request.
        /// </summary>
        [JsonPropertyName("global_ip")]
        public string? GlobalIp { get; set; }

        [JsonIgnore]
        public bool IsExcludedGlobalIp => GlobalIp is not null && ExcludedGlobalIps.Contains(GlobalIp);
    }
}
