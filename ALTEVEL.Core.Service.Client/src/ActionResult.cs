/*
 * Result payload returned for an action; JsonString serializes the runtime type, and Exception is
 * omitted when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Service.Client
{
    public class ActionResult
    {
        public int ResultCode { get; set; }
        public string Message { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Exception { get; set; }

        [JsonIgnore]
        public string JsonString => JsonSerializer.Serialize<object>(this);
    }
}
