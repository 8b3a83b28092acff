/*
 * Maps a JSON token reply: a missing access_token gives an empty string, and a missing
 * refresh_token stays null.
 */
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Models.Entity.Response
{
    public class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }
    }
}
