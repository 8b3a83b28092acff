/*
 * Immutable JSON-bound pair of IP and domain string arrays; constructor parameters match the "ips"
 * and "domains" properties.
 */
using System.Text.Json.Serialization;

namespace brabetia {
    public readonly struct LboItem {

        [JsonPropertyName("ips")]
        public string[] IPs { get; }

        [JsonPropertyName("domains")]
        public string[] Domains { get; }

        [JsonConstructor]
        public LboItem(string[] ips, string[] domains) {
            IPs = ips;
            Domains = domains;
        }
    }
}
