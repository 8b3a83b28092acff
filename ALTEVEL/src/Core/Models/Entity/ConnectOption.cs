/*
 * Holds three connection flags that are read from and written to JSON, all off by default; the
 * Autoconnect property is stored under the reconnect key.
 */
using ALTEVEL.Core.Extensions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Models.Entity;

public class ConnectOption : BaseSetting
{
    [JsonPropertyName("autostart")]
    public bool Autostart { get; set; } = false;

    [JsonPropertyName("reconnect")]
    public bool Autoconnect { get; set; } = false;

    [JsonPropertyName("auto_connect_when_signin")]
    public bool AutoConnectWhenSignIn { get; set; } = false;
}
