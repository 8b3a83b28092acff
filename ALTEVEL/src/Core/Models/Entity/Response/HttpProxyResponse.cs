using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Models.Entity.Response
{
    /// <summary>
    /// The proxy part of the policy; a null value leaves that field to the user.
    /// </summary>
    public class HttpProxyResponse
    {
        [JsonPropertyName("host")]
        public string? Host { get; set; }

        [JsonPropertyName("port")]
        public int? Port { get; set; }
    }
}
