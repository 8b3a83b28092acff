/*
 * Holds the system NOC address, a primary port and an optional secondary port, where -1 means
 * there is no secondary, and remembers which port last succeeded. Success stores whichever port
 * Port returns for the same secondary flag. A later Parse uses that stored port to decide which
 * port goes first.
 */
using System;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;


namespace ALTEVEL.Core.Models.Entity;

/// <summary>
/// ras.exe の秘匿パラメータと連携するモード
/// 拠点が2箇所あって、システムNOCが２組あり、２つで分散している外部向け
/// </summary>
public class SystemNocSetting : BaseSetting
{
    /// <summary>
    /// ノック通信先(イニシャルトンネル)の IP アドレスまたはドメイン
    /// </summary>
    [JsonPropertyName("system_noc_address")]
    public string Address { get; private set; } = string.Empty;

    /// <summary>
    /// ノック通信ポート
    /// </summary>
    [JsonPropertyName("system_noc_p_port")]
    public int PrimaryPort { get; private set; } = 443;

    /// <summary>
    /// ノック通信ポート
    /// </summary>
    [JsonPropertyName("system_noc_s_port")]
    public int SecondaryPort { get; private set; } = -1;

    /// <summary>
    /// OK だったときの PrimaryPort, or SecondaryPort
    /// </summary>
    [JsonPropertyName("system_noc_success_port")]
    public int SuccessPort { get; private set; } = -1;

    [JsonConstructor]
    public SystemNocSetting(string address, int primaryPort, int secondaryPort, int successPort)
    {
        this.Address = address;
        this.PrimaryPort = primaryPort;
        this.SecondaryPort = secondaryPort;
        this.SuccessPort = successPort;
    }
    public SystemNocSetting() { }

    public int Port(bool secondary)
    {
        return secondary ? this.SecondaryPort : this.PrimaryPort;
    }

    public void Success(bool secondary)
    {
        this.SuccessPort = this.Port(secondary);
    }

    public void Parse(string system_noc)
    {
        var addrComponents = system_noc.Split(':');

        // Without a colon, the whole string becomes the address, the primary port is 443 and there
        // is no secondary.
        if ( addrComponents.Length < 2)
        {
            this.Address = system_noc;
            this.PrimaryPort = 443;
            this.SecondaryPort = -1;
            return;
        }

        this.Address = addrComponents[0];

        // Ports are split by comma, or by hyphen when one is present; for example host:443,8443
        // and host:443-8443 give the same pair.
        var portComponents = addrComponents[1].Split(',');
        if (addrComponents[1].Contains("-")) {
            portComponents = addrComponents[1].Split('-');
        }

        var primary = 443;
        var secondary = 443;
        // A single port becomes the secondary while the primary stays 443, so host:8443 gives
        // primary 443 and secondary 8443.
        if (portComponents.Length < 2 ) {
            secondary = int.Parse(portComponents[0]);
        } else {
            primary = int.Parse(portComponents[0]);
            secondary = int.Parse(portComponents[1]);
        }

        // If the second port is the one that last succeeded, the pair is swapped so that port is
        // tried first; for example 443,8443 with SuccessPort 8443 gives primary 8443 and secondary
        // 443.
        if ( secondary == this.SuccessPort )
        {
            this.PrimaryPort = secondary;
            this.SecondaryPort = primary;
            return;
        }
        else
        {
            this.PrimaryPort = primary;
            this.SecondaryPort = secondary;
            return;
        }
    }

    [JsonIgnore]
    public bool HasNocSecondaryPort => this.SecondaryPort != -1;
}
