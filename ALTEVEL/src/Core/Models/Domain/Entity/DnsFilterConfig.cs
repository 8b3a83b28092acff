using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Models.Domain.Entity
{
    /// <summary>
    /// The DNS filter setting shared by client and service: config.json in the dnsfilter folder.
    /// </summary>
    public record struct DnsFilterConfig
    {
        [JsonPropertyName("tenant_name")]
        public string TenantName { get; set; }

        [JsonPropertyName("doh_id")]
        public int DohId { get; set; }

        [JsonPropertyName("is_old_version")]
        public bool? IsOldVersion { get; set; }

        [JsonPropertyName("use_dns_filter")]
        public bool UseDnsFilter { get; set; }

        [JsonPropertyName("last_updated")]
        public DateTimeOffset LastUpdated { get; set; }

        /// <summary>
        /// The entry point IPs, '|'-separated.
        /// </summary>
        [JsonPropertyName("entrypoint_address")]
        public string? EntryPointAddress { get; set; }
    }
}
