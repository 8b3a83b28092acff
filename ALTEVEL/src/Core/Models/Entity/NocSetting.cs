/*
 * Holds NOC connection state as nullable JSON strings plus an encryption version defaulting to 1,
 * and checks a stored last-connection date against a remote one.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Models.Entity;

public class NocSetting : BaseSetting
{
    [JsonPropertyName("con_hash")]
    public string? ConHash { get; set; }

    [JsonPropertyName("last_con_date")]
    public string? LastConnDate { get; set; }

    [JsonPropertyName("last_con_address")]
    public string? LastConAddress { get; set; }

    [JsonPropertyName("this_con_address")]
    public string? ThisConAddress { get; set; }


    [JsonPropertyName("target_ip")]
    public string? VpnAddress { get; set; }

    [JsonPropertyName("encver")]
    public int Encver { get; set; } = 1;

    public bool VerifyLastConDate(string? remote_last_con_date)
    {
        // When both dates are null or empty the check passes; otherwise they must match ignoring
        // case, so an empty local date with a remote one set fails.
        if (!string.IsNullOrEmpty(this.LastConnDate) || !string.IsNullOrEmpty(remote_last_con_date))
            return this.LastConnDate?.Equals(remote_last_con_date, StringComparison.CurrentCultureIgnoreCase) == true;
        return true;
    }
}
