using System.Text.Json.Serialization;
using ALTEVEL.Core.Models.Entity.Response;

namespace ALTEVEL.Core.Models.Domain.Entity
{
    /// <summary>
    /// The policy in force and the key it was fetched for, as saved in the user data folder.
    /// </summary>
    public class ClientPolicy
    {
        [JsonPropertyName("ras_seq")]
        public string? RasSeq { get; set; }

        [JsonPropertyName("updated")]
        public DateTimeOffset? Updated { get; set; }

        [JsonPropertyName("policy")]
        public PolicyResponse PolicyResponse { get; set; } = new();
    }
}
