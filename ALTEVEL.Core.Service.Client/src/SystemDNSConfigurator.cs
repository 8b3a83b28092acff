/*
 * Points each active IPv4 adapter's DNS servers at a given list, and later writes back the servers
 * it replaced. SetSystemDNS loads a JSON backup table keyed by adapter MAC. It records the current
 * servers of adapters not yet in the table, writes the new servers through the native interface
 * DNS calls, and saves the table even when a step throws. RestoreSystemDNS reads the same table
 * and writes each stored list back to adapters whose MAC matches. IPv6 servers are touched only on
 * adapters that have an IPv6 gateway.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

using ALTEVEL.Core.Service.Client.Extensions;
using ALTEVEL.Core.Service.Client.Win32;

namespace ALTEVEL.Core.Service.Client;

public static class SystemDNSConfigurator
{
    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Shared by load and save so each address is stored in its text form through the converter
    /// below.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        WriteIndented = true,
        Converters =
        {
            new IPAddressConverter(),
        }
    };

    /// <summary>
    /// Holds the backup table and any renamed unreadable copies; SaveOldDnsTable needs this folder
    /// to exist already.
    /// </summary>
    private static readonly string dnsFilterDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "V-Client",
            "dnsfilter");
    private const string oldDnsTableFileName = "dnstable-old.json";

    /// <summary>
    /// Keeps adapters that are up, are not unknown, loopback or tunnel types, have a gateway and a
    /// usable IPv4 address, and report a physical address; the Where is lazy, so adapters are
    /// queried only when enumerated.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static IEnumerable<NetworkInterface> GetActiveIPv4Networks()
    {
        return NetworkInterface.GetAllNetworkInterfaces().Where(ni =>
           {
               if (ni == null)
               {
                   return false;
               }
               if (ni.OperationalStatus != OperationalStatus.Up)
               {
                   return false;
               }
               switch (ni.NetworkInterfaceType)
               {
                   case NetworkInterfaceType.Unknown:
                   case NetworkInterfaceType.Loopback:
                   case NetworkInterfaceType.Tunnel:
                       return false;
               }
               if (IsActiveIPv4Property(ni.GetIPProperties()) == false)
               {
                   return false;
               }

               //To remove any virtual adapters
               return ni.GetPhysicalAddress() != null;
           });
    }
    /// <summary>
    /// An adapter without a gateway is rejected; otherwise it needs an IPv4 unicast address for
    /// which IsApipa returns false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsActiveIPv4Property(IPInterfaceProperties ipProperties)
    {
        //To remove any filter drivers
        if (ipProperties.GatewayAddresses.Any())
        {
            return ipProperties.UnicastAddresses.Select(x => x.Address)
                .Any(x => x.AddressFamily == AddressFamily.InterNetwork && x.IsApipa() == false);
        }
        return false;
    }

    /// <summary>
    /// アクティブなネットワークインターフェースにDNSを設定する。
    /// 元々設定されていたDNSアドレスはロードされるただし、以前の設定を残したくない場合や初期化したい場合は、
    /// 以前のDNS設定を保存した dnstable-old.json を消去すれば、以前の設定を無視して 初期化できる。
    /// </summary>
    /// <param name="dnsServers">設定したいDNSアドレス</param>
    [SupportedOSPlatform("windows")]
    public static void SetSystemDNS(params IPAddress[] dnsServers)
    {
        // Loaded before any change, so adapters backed up by an earlier call keep their first
        // saved servers.
        var table = LoadOldDnsTable();
        IEnumerable<NetworkInterface> validNetworks = GetActiveIPv4Networks().ToArray();
        try
        {
            foreach (NetworkInterface network in validNetworks)
            {
                var mac = network.GetPhysicalAddress();
                // Taken once per adapter, before either family runs, so a new adapter gets both
                // IPv4 and IPv6 servers backed up in this call, while an adapter already saved is
                // never backed up again over its earlier servers.
                var isOldDnsAlreadySaved = table.ContainsKey(mac);
                void backupAndChangeDnsInfo(uint ifIndex, bool isIPv6)
                {
                    // Zero selects the IPv4 settings and DNS_SETTING_IPV6 the IPv6 ones, for both
                    // the read and the write.
                    var flag = isIPv6 ? DnsInterfaceSettingFlags.DNS_SETTING_IPV6 : 0;
                    ConvertInterfaceIndexToGuid(ifIndex, out var guid);

                    if (isOldDnsAlreadySaved == false)
                    {
                        var settings = new DNS_INTERFACE_SETTINGS
                        {
                            Version = 1,
                            Flags = flag,
                        };
                        NativeMethods
                            .GetInterfaceDnsSettings(guid, ref settings)
                            .ThrowWin32ExceptionIfNotZero();
                        try
                        {
                            AddOldDnsInfo(table, mac, settings.NameServer);
                        }
                        finally
                        {
                            // Runs even when parsing in AddOldDnsInfo throws, so the settings
                            // filled by the get call are always freed.
                            NativeMethods.FreeInterfaceDnsSettings(ref settings);
                        }
                    }
                    var validDnsServers = dnsServers
                        .Where(x => x.AddressFamily == (isIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork));
                    var info = new DNS_INTERFACE_SETTINGS
                    {
                        Version = 1,
                        Flags = DnsInterfaceSettingFlags.DNS_SETTING_NAMESERVER | flag,
                        NameServer = String.Join(',', validDnsServers)
                    };

                    NativeMethods.SetInterfaceDnsSettings(guid, info).ThrowWin32ExceptionIfNotZero();
                }

                var ipProperties = network.GetIPProperties();
                // IPv4 is always changed, and failures here throw out of the whole method.
                backupAndChangeDnsInfo((uint)ipProperties.GetIPv4Properties().Index, false);

                try
                {
                    // Only NetworkInformationException is caught, so a Win32Exception from the
                    // native calls still ends the method.
                    if (ipProperties.GatewayAddresses.Any(x => x.Address.AddressFamily == AddressFamily.InterNetworkV6))
                    {
                        backupAndChangeDnsInfo((uint)ipProperties.GetIPv6Properties().Index, true);
                    }
                }
                catch (NetworkInformationException e)
                {
                    _logger.Warn(e.Message);
                }
            }
        }
        finally
        {
            // The table is saved even when an adapter fails part way, so the servers backed up
            // before the failure are kept.
            SaveOldDnsTable(table);
        }
    }
    /// <summary>
    /// Turns the backup file, a JSON object mapping MAC text such as 001122AABBCC to address
    /// arrays, into a table keyed by PhysicalAddress. A missing file gives an empty table. A file
    /// that fails to read, parse or convert is renamed aside and also gives an empty table, so the
    /// next SetSystemDNS backs every adapter up again.
    /// </summary>
    private static Dictionary<PhysicalAddress, IPAddress[]> LoadOldDnsTable()
    {
        var path = Path.Combine(dnsFilterDirectory, oldDnsTableFileName);
        var fileInfo = new FileInfo(path);
        if (fileInfo.Exists)
        {
            try
            {
                using (var fileStream = fileInfo.OpenRead())
                {
                    var ret = JsonSerializer.Deserialize<Dictionary<string, IPAddress[]>>
                        (fileStream, _jsonSerializerOptions)
                        ?? throw new InvalidDataException();
                    var strlist = ret.Select(x => $"MAC:{x.Key.ToString()} Addresses:{
                            String.Join(",", x.Value.Select(ip => ip.ToString()))
                            }");
                    _logger.Info("Loaded DNS table. " + String.Join(",", strlist));
                    // Loopback addresses are dropped from each list; two keys parsing to the same
                    // MAC make this constructor throw, which the catch below handles.
                    var result = new Dictionary<PhysicalAddress, IPAddress[]>(
                        ret.Select(x =>
                            new KeyValuePair<PhysicalAddress, IPAddress[]>(
                                PhysicalAddress.Parse(x.Key),
                                x.Value.Where(y => !(IPAddress.IsLoopback(y))).ToArray()
                                )
                            ),
                        PhysicalAddressEqualityComparer.Instance
                        );
                    // An entry whose key parses to PhysicalAddress.None is discarded, so no
                    // adapter can match it.
                    result.Remove(PhysicalAddress.None);
                    return result;
                }
            }
            catch (Exception e)
            {
                // RenameFile fills {0} with a timestamp, moving the unreadable file out of the way
                // of later loads.
                RenameFile(path, Path.Combine(dnsFilterDirectory, "dnstable-error-{0}.json"));
                _logger.Warn("Failed to Load old DNS table file. {}", e.Message);
                return new Dictionary<PhysicalAddress, IPAddress[]>(PhysicalAddressEqualityComparer.Instance);
            }
        }
        _logger.Info("Old DNS table file does not exist. Path: {}", path);
        return new Dictionary<PhysicalAddress, IPAddress[]>(PhysicalAddressEqualityComparer.Instance);
    }


    /// <summary>
    /// Treats destFileName as a format pattern and puts the local time, as digits from year to
    /// second, in place of {0}; a failed move is only logged.
    /// </summary>
    private static void RenameFile(string srcFileName, string destFileName)
    {
        try
        {
            var dateTimeStr = DateTime.Now.ToString("yyyyMMddHHmmss");
            var fileInfo = new FileInfo(srcFileName);
            fileInfo.MoveTo(String.Format(destFileName, dateTimeStr));
        }
        catch (Exception e)
        {
            _logger.Warn("Failed to Rename File. {}", e.Message);
        }
    }

    /// <summary>
    /// Writes each MAC as its hexadecimal text key, the form LoadOldDnsTable parses back;
    /// FileMode.Create replaces any earlier file.
    /// </summary>
    private static void SaveOldDnsTable(IReadOnlyDictionary<PhysicalAddress, IPAddress[]> table)
    {
        var result = new Dictionary<string, IPAddress[]>(
            table.Select(x => new KeyValuePair<string, IPAddress[]>(x.Key.ToString(), x.Value))
        );
        var path = Path.Combine(dnsFilterDirectory, oldDnsTableFileName);
        using (var fileStream = new FileStream(
            path,
            FileMode.Create,
            FileAccess.Write
            ))
        {
            JsonSerializer.Serialize(fileStream, result, _jsonSerializerOptions);
            var strlist = result.Select(x => $"MAC:{x.Key.ToString()} Addresses:{
                    String.Join(",", x.Value.Select(ip => ip.ToString()))
                    }");
            _logger.Info("Saved DNS table. " + String.Join(",", strlist));
        }
    }

    /// <summary>
    /// <see cref="SetSystemDNS(IPAddress[])"/> メソッドで設定した DNS を以前の設定に戻す。
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void RestoreSystemDNS()
    {
        // The table file is only read here, so after a restore the same MACs stay saved, and a
        // later SetSystemDNS takes no new backup for them.
        var oldDnsTable = LoadOldDnsTable();
        // All adapters are checked, not only active ones, so an adapter that has gone down since
        // SetSystemDNS is still tried.
        NetworkInterface[] networks = NetworkInterface.GetAllNetworkInterfaces();

        foreach (NetworkInterface network in networks)
        {
            var mac = network.GetPhysicalAddress();
            if (oldDnsTable.TryGetValue(mac, out var dnsServers))
            {
                var ipProp = network.GetIPProperties();
                // IPv4 is always written back; a failure here leaves the method and skips any
                // adapters not yet handled.
                restoreDns((uint)ipProp.GetIPv4Properties().Index, false);
#pragma warning disable CA1416 // プラットフォームの互換性を検証
                try
                {
                    if (ipProp.GatewayAddresses.Any(x =>
                      x.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        )
                    {
                        restoreDns((uint)ipProp.GetIPv6Properties().Index, true);
                    }
                }
                catch (NetworkInformationException e)
                {
                    _logger.Warn(e.Message);
                }

                // An adapter saved with no servers of this family gets an empty NameServer string.
                void restoreDns(uint ifIndex, bool isIPv6)
                {
                    var flag = isIPv6 ? DnsInterfaceSettingFlags.DNS_SETTING_IPV6 : 0;
                    ConvertInterfaceIndexToGuid(ifIndex, out var guid);
                    var validDnsServers = dnsServers
                        .Where(x => x.AddressFamily == (isIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork));
                    var settings = new DNS_INTERFACE_SETTINGS
                    {
                        Version = 1,
                        Flags = DnsInterfaceSettingFlags.DNS_SETTING_NAMESERVER | flag,
                        NameServer = String.Join(',', validDnsServers)
                    };
                    NativeMethods.SetInterfaceDnsSettings(guid, settings).ThrowWin32ExceptionIfNotZero();
                }
#pragma warning restore CA1416 // プラットフォームの互換性を検証
            }
        }
    }

    /// <summary>
    /// The native DNS settings calls take an interface GUID, which is reached through the LUID;
    /// either conversion failing throws Win32Exception.
    /// </summary>
    private static void ConvertInterfaceIndexToGuid(uint ifIndex, out Guid guid)
    {
        NativeMethods
            .ConvertInterfaceIndexToLuid(ifIndex, out var luid)
            .ThrowWin32ExceptionIfNotZero();
        NativeMethods
            .ConvertInterfaceLuidToGuid(luid, out guid)
            .ThrowWin32ExceptionIfNotZero();
    }

    private static void AddOldDnsInfo(
        IDictionary<PhysicalAddress, IPAddress[]> table,
        PhysicalAddress macAddress,
        string nameServers
        )
    {
        IPAddress[] ipList;
        if (String.IsNullOrWhiteSpace(nameServers))
        {
            ipList = Array.Empty<IPAddress>();
        }
        else
        {
            // Name servers may be separated by spaces, commas or both; an entry that fails to
            // parse throws.
            ipList = nameServers
                .Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(IPAddress.Parse)
                .ToArray();
        }
        ipList = ipList.Where(ip => !IPAddress.IsLoopback(ip)).ToArray();

        if (table.TryGetValue(macAddress, out var existDns))
        {
            ipList = existDns.Concat(ipList).ToArray();
        }
        table[macAddress] = ipList;
    }
}

/// <summary>
/// A null token reads as null, and any other non-string token throws JsonException, which
/// LoadOldDnsTable handles by renaming the file.
/// </summary>
internal sealed class IPAddressConverter : JsonConverter<IPAddress>
{
    override public IPAddress? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => IPAddress.Parse(reader.GetString()!),
            JsonTokenType.Null => null,
            _ => throw new JsonException($"Invalid TokenType: {reader.TokenType}"),
        };
    }
    override public void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
    {
        // 65 chars (INET6_ADDRSTRLEN) covers the longest IPv6 text form, including a scope id.
        Span<char> span = stackalloc char[65];
        // The span is trimmed to the written length, so only the address text is written.
        value.TryFormat(span, out var length);
        span = span.Slice(0, length);
        writer.WriteStringValue(span);
    }
}

/// <summary>
/// Hands equality and hashing to PhysicalAddress, which compares address bytes, so a MAC parsed
/// from the file matches one read from an adapter; two nulls are equal.
/// </summary>
internal sealed class PhysicalAddressEqualityComparer : EqualityComparer<PhysicalAddress>
{
    public override bool Equals(PhysicalAddress? x, PhysicalAddress? y) => x == null ? y == null : x.Equals(y);
    public override int GetHashCode([DisallowNull] PhysicalAddress obj) => obj.GetHashCode();

    public static PhysicalAddressEqualityComparer Instance { get; } = new();
}
