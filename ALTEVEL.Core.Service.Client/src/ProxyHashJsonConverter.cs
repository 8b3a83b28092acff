/*
 * JSON converter used to log proxy settings. Writing emits the host, port, user and domain plus a
 * hash of the password, never the password itself. Reading hands the object to the default
 * deserializer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// For logs: writes ProxyConfig with the password's SHA-256 (hex) in place of the password.
/// </summary>
public class ProxyHashJsonConverter : JsonConverter<ProxyConfig>
{
    public override ProxyConfig? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return JsonSerializer.Deserialize<ProxyConfig>(ref reader);
    }

    public override void Write(Utf8JsonWriter writer, ProxyConfig value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString(nameof(ProxyConfig.Host), value.Host);
        writer.WriteNumber(nameof(ProxyConfig.Port), value.Port);
        writer.WriteString(nameof(ProxyConfig.User), value.User);
        writer.WriteString(nameof(ProxyConfig.Domain), value.Domain);
        // A null or empty password writes JSON null. Otherwise the password's UTF-8 bytes are
        // hashed and written as 64 uppercase hex characters.
        writer.WriteString("PasswordHash", string.IsNullOrEmpty(value.PlainPassword)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.PlainPassword))));
        writer.WriteEndObject();
    }
}
