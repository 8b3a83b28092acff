using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Models.Entity.Response
{
    /// <summary>
    /// A key the portal offers to the user: the key file (Base64 of the .nvraskey zip) and its
    /// secret.
    /// </summary>
    public class RasKeyResponse
    {
        [JsonPropertyName("ras_seq")]
        public string RasSeq { get; set; } = string.Empty;

        [JsonPropertyName("key")]
        public string Key { get; set; } = string.Empty;

        [JsonPropertyName("secret")]
        public string Secret { get; set; } = string.Empty;
    }
}
