/*
 * Maps a JSON user reply; a missing name or email stays an empty string.
 */
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Models.Entity.Response
{
    public class UserResponse
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;
    }
}
