/*
 * Keeps a Windows DNS filter in step with a remote service. It reads config.json from the shared
 * dnsfilter folder, sends the stored key, the secret and a description of the machine, and acts on
 * the reply. Depending on that reply it points system DNS at loopback or restores it, rewrites the
 * dnscrypt-proxy files, and restarts, stops or uninstalls the dnscrypt-proxy service.
 * CheckDnsFilterUpdate is the entry point: the bool from UpdateDohKeyStatusAsync picks loopback or
 * restored DNS, and DohMonitor runs last. Each server reply sets DohMonitor.Status and writes
 * config.json back, so UseDnsFilter and LastUpdated carry over to the next check.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text;
using System.Web;
using Microsoft.Win32;

using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Service.Client;
using NLog;

namespace ALTEVEL.Win.Service;

public static class DnsFilterWatcher
{
    private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// A separate named logger takes the DoH events; _logger is used only for the registry value
    /// and file deletions.
    /// </summary>
    private static readonly NLog.Logger _dohlogger = LogManager.GetLogger("dnsfilteringLogger");

    private static readonly string dnsFilterDirectory = GetDnsFilterDirectory();
    private static readonly FileInfo dnsFilterConfigFile = new (Path.Combine(dnsFilterDirectory, "config.json"));
    /// <summary>
    /// Not readonly because CheckDnsFilterUpdate clears it for legacy configs. Nothing sets it
    /// back, so it stays empty for the rest of the process.
    /// </summary>
    private static string _productUuid = Utils.GetProductUuid();

    public static async Task CheckDnsFilterUpdate()
    {
        // FileInfo caches Exists from its first query, so without Refresh a config.json created or
        // deleted after startup would go unseen.
        dnsFilterConfigFile.Refresh();
        if (!dnsFilterConfigFile.Exists)
        {
            _dohlogger.Info("'config.json' is not found (Perhaps the DNS filter is not enabled). Path:{}", dnsFilterConfigFile.FullName);
            return;
        }

        DnsFilterConfig config;
        try
        {
            using FileStream stream = dnsFilterConfigFile.OpenRead();
            config = System.Text.Json.JsonSerializer.Deserialize<DnsFilterConfig>(stream)!;
        }
        catch (Exception ex)
        {
            // A malformed config.json ends the check here, before any DNS change.
            _dohlogger.Warn(ex);
            return;
        }

        _dohlogger.Debug("Successflly loaded config.json. config: {}", config);

        if (config.IsOldVersion.HasValue && config.IsOldVersion.Value)
        {
            // Later requests then send an empty product UUID. UpdateDohKeyStatusAsync retries with
            // the real one when the server reports DohDoesNotExist.
            _productUuid = string.Empty;
        }
        
        // A failed connection returns the stored UseDnsFilter, so an outage keeps the previous DNS
        // choice instead of dropping loopback.
        if (await UpdateDohKeyStatusAsync(config))
        {
            SystemDNSConfigurator.SetSystemDNS(IPAddress.Loopback, IPAddress.IPv6Loopback);
        }
        else
        {
            SystemDNSConfigurator.RestoreSystemDNS();
        }

        await DohMonitor.CheckDohStatusAsync();
    }

    public static async Task UninstallDnsFilter()
    {
        // The same existence and parse checks gate the uninstall: a missing or unreadable
        // config.json stops it before any registry, DNS or service change.
        dnsFilterConfigFile.Refresh();
        if (!dnsFilterConfigFile.Exists)
        {
            _dohlogger.Info("'config.json' is not found (Perhaps the DNS filter is not enabled). Path:{}", dnsFilterConfigFile.FullName);
            return;
        }

        DnsFilterConfig config;
        try
        {
            using FileStream stream = dnsFilterConfigFile.OpenRead();
            config = System.Text.Json.JsonSerializer.Deserialize<DnsFilterConfig>(stream)!;
        }
        catch (Exception ex)
        {
            _dohlogger.Error(ex);
            return;
        }

        using RegistryKey? regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\NetworkConnectivityStatusIndicator", writable: true);
        if (regKey is not null)
        {
            try
            {
                // With throwOnMissingValue set, a missing value throws ArgumentException, which is
                // logged below at Info as an expected case.
                regKey.DeleteValue("UseGlobalDNS", throwOnMissingValue: true);
                _logger.Info("Registry key for Wi-Fi stability is deleted.");
            }
            catch(ArgumentException e)
            {
                _logger.Info(e, "Registry key for Wi-Fi stability is not found.");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to Delete registry key for Wi-Fi stability.");
            }
        }

        // DNS is restored before the service is stopped, so system DNS does not point at loopback
        // while the proxy is down.
        SystemDNSConfigurator.RestoreSystemDNS();

        string dnscryptProxyExePath = GetDnscryptProxyExePath();
        // When the executable is missing, DNS has already been restored but the service is neither
        // stopped nor uninstalled.
        if (!File.Exists(dnscryptProxyExePath))
        {
            _dohlogger.Warn("dnscrypt-proxy.exe is not found. Path:{}", dnscryptProxyExePath);
            return;
        }

        await DNSCryptProxyController.StopService(dnscryptProxyExePath).ConfigureAwait(false);
        await DNSCryptProxyController.UninstallService(dnscryptProxyExePath).ConfigureAwait(false);
    }

    public static async Task<bool> UpdateDohKeyStatusAsync(DnsFilterConfig config)
    {
        // ReadDohFiles and CreateData run outside the try, so their exceptions reach the caller
        // instead of returning UseDnsFilter.
        var (dohKey, dohSecret) = ReadDohFiles(dnsFilterDirectory, config.TenantName, config.DohId);
        string data = CreateData();

        try
        {
            var result = await DohKeyInitConnection.GetAsync(dohKey, dohKey.SystemNocAddress, dohKey.SystemNocPrimaryPort, dohSecret, data, _productUuid).ConfigureAwait(false);
            // Read before the error check; it stays empty when the reply has no
            // entrypoint_address.
            string entrypointAddress = result.Data.TryGetValue("entrypoint_address", out var address) ? address : string.Empty;
            if (result.HasError)
            {
                _dohlogger.Warn(result.NocMessage);

                // The first request for a legacy key went out with an empty product UUID. This
                // single retry sends the real one, and the switch below acts on the retry's error
                // code.
                if (config.IsOldVersion is not null && config.IsOldVersion.Value && result.NocErrCode is NocErrorCode.DohDoesNotExist)
                {
                    _dohlogger.Info("Retry GET connection for detecting exact doh status of legacy dohkey.");
                    result = await DohKeyInitConnection.GetAsync(dohKey, dohKey.SystemNocAddress, dohKey.SystemNocPrimaryPort, dohSecret, data, productUuid: Utils.GetProductUuid()).ConfigureAwait(false);
                }
                switch (result.NocErrCode)
                {
                    // Only system DNS is restored here; the proxy files and service stay in place.
                    case NocErrorCode.DohDoesNotExist:
                        DisableDoh();
                        DohMonitor.Status = DohStatus.TmpDisabled;
                        break;

                    case NocErrorCode.DohTerminated:
                        // UninstallDnsFilter rereads config.json from disk rather than using this
                        // config instance.
                        await UninstallDnsFilter();
                        DohMonitor.Status = DohStatus.Terminated;
                        _dohlogger.Warn("DoH configuration is deleted. DNS security settings has uninstalled.");
                        break;

                    case NocErrorCode.UnmatchedDohVersion:
                        DisableDoh();

                        _dohlogger.Warn("DNS security is enanbled on another client. DNS security settings has stopped.");
                        DohMonitor.Status = DohStatus.ByOtherClient;
                        // If any active adapter still lists a loopback DNS server, the key,
                        // certificate and toml files and the running service are kept.
                        if (IsLoopbackSetting()) { break; }
                        DeleteExistingFile();
                        await DNSCryptProxyController.StopService(GetDnscryptProxyExePath());

                        break;

                    default:
                        _dohlogger.Warn("Unknown error about DNS security.");
                        break;
                }

                // Every error branch saves UseDnsFilter as false and returns false, so
                // CheckDnsFilterUpdate restores system DNS once more.
                config.UseDnsFilter = false;
                SaveConfig(config);
                return false;
            }
            else
            {
                // doh 設定がインストールされているとき
                // 認証情報の上書き
                if (result.Data.TryGetValue("last_updated", out string? tmpDateTime) && DateTimeOffset.TryParse(tmpDateTime, out DateTimeOffset lastUpdated) && lastUpdated > config.LastUpdated)
                {
                    // Files are rewritten only when last_updated parses and is newer than the
                    // stored value. Example: stored 10:00, server 10:05 means rewrite and restart;
                    // server 10:00 or a missing value takes the no-change path below.
                    SaveResponseData(result.Data, dnsFilterDirectory);

                    config.UseDnsFilter = true;
                    config.LastUpdated = lastUpdated;
                    config.EntryPointAddress = entrypointAddress;
                    SaveConfig(config);

                    // WaitService can throw after config was saved with UseDnsFilter true, so the
                    // catch below then returns true.
                    await WaitService().ConfigureAwait(false);
                    await DNSCryptProxyController.RestartService(GetDnscryptProxyExePath()).ConfigureAwait(false);
                    DohMonitor.Status = DohStatus.Active;
                    return true;
                }

                // 認証情報の変更なし
                config.UseDnsFilter = true;
                // The entry point is overwritten on every successful reply, even with an empty
                // string.
                config.EntryPointAddress = entrypointAddress;
                SaveConfig(config);

                // EnableDoH sets loopback DNS and starts the service if it is stopped; the caller
                // then sets loopback again on the true result.
                EnableDoH();
                DohMonitor.Status = DohStatus.Active;
                return true;
            }
        }
        catch (Exception ex)
        {
            _dohlogger.Error("Connection to AOC failed.");
            _dohlogger.Error(ex.ToString());
            // Returns whatever UseDnsFilter holds now, which this call may already have changed
            // before the failure.
            return config.UseDnsFilter;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static async Task WaitService()
    {
        // A stopped proxy (e.g. after a version mismatch stopped it) is started first; a failed
        // start ends the update here instead of waiting for a service that never becomes active.
        if (!DNSCryptProxyController.IsServiceActive()
            && await DNSCryptProxyController.StartService(GetDnscryptProxyExePath(), Path.Combine(dnsFilterDirectory, "dnscrypt-proxy.toml")).ConfigureAwait(false) != 0)
        {
            throw new InvalidOperationException("dnscrypt-proxy could not be started.");
        }
        // The poll has no time limit: if the service never reports active, this await never
        // completes.
        while (!DNSCryptProxyController.IsServiceActive())
        {
            await Task.Delay(1000).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resolves to ProgramData\V-Client\dnsfilter; the static field evaluates it once per process.
    /// </summary>
    internal static string GetDnsFilterDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "V-Client", "dnsfilter");

    internal static string CreateData()
    {
        string ClientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
        string LocalAddress = NetworkEnv.LocalAddress?.ToString() ?? "unknown";

        // Builds comma-separated key=value pairs, e.g. "proc=Get,client_ver=1.2.3,localip=…".
        // ToString(3) keeps major.minor.build only.
        return new StringBuilder("proc=Get")
        .Append(",client_ver=").Append(ClientVersion)
        .Append(",localip=").Append(LocalAddress)
        .Append(",os_name=").Append(GetOsName())
        .Append(",os_ver=").Append(Environment.OSVersion.Version.ToString())
        .Append(",domain=").Append(Environment.UserDomainName)
        .Append(",hostname=").Append(Environment.MachineName)
        .Append(",username=").Append(Environment.UserName)
        .ToString();
    }

    private static string GetOsName()
    {
        OperatingSystem os = Environment.OSVersion;
        Version v = os.Version;
        string osname = string.Empty;
        if (OperatingSystem.IsWindows())
        {
            // Example: 10.0.22631 gives "11" and 6.3 falls to "8.1". Non-Windows systems and
            // unknown majors give an empty name, which skips the prefix below.
            osname = v.Major switch
            {
                3 => "NT 3.51",
                4 => "NT 4.0",
                5 => v.Minor == 0 ? "2000" : "XP",
                6 => v.Minor switch { 0 => "Vista", 1 => "7", 2 => "8", _ => "8.1" },
                10 => v.Build < 22_000 ? "10" : "11",
                _ => string.Empty
            };
        }
        if (osname != string.Empty)
        {
            osname = "Windows " + osname;
            if (os.ServicePack != string.Empty) osname += " " + os.ServicePack;
        }
        return osname;
    }

    internal static (DohKey dohKey, string dohSecret) ReadDohFiles(string dnsFilterDirectory, string tenantName, int dohId)
    {
        // The key file name joins tenant and id, e.g. tenant "t1" and id 3 give "t1_3.dohkey". The
        // secret is decrypted with the key's UUID, which must be in hyphenated "D" form or parsing
        // throws.
        DohKey dohKey = DohKey.LoadFromZipFile(Path.Combine(dnsFilterDirectory, $"{tenantName}_{dohId}.dohkey"));
        DohSecret dohSecret = DohSecret.DecryptReadFile(Path.Combine(dnsFilterDirectory, ".secret"),
            Guid.ParseExact(dohKey.DohUuid, "D"));

        return (dohKey, dohSecret.Secret);
    }

    /// <summary>
    /// The executable is expected in a dnscrypt-proxy folder beside the entry assembly.
    /// </summary>
    private static string GetDnscryptProxyExePath() =>
        Path.Combine(
            Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? throw new NotSupportedException("This program couldn't be called from unmanaged code."))
            .Location),
                     @"dnscrypt-proxy",
                     @"dnscrypt-proxy.exe");

    private static void SaveResponseData(IReadOnlyDictionary<string, string> data, string dnsFilterDirectory)
    {
        // A missing "toml" or "forwarding_rules" entry throws KeyNotFoundException, caught by
        // UpdateDohKeyStatusAsync. Because the toml is written first, a missing rules entry leaves
        // a new toml beside the old rules file.
        SaveFile(data["toml"], dnsFilterDirectory, "dnscrypt-proxy.toml");
        SaveFile(data["forwarding_rules"], dnsFilterDirectory, "forwarding-rules.txt");
    }

    private static void SaveFile(string urlEncodedText, string dnsFilterDirectory, string fileName)
    {
        // Values arrive URL-encoded; the writer replaces any existing file of that name.
        string decodedText = HttpUtility.UrlDecode(urlEncodedText);
        using StreamWriter sw = new(Path.Combine(dnsFilterDirectory, fileName));
        sw.Write(decodedText);
    }

    internal static void DisableDoh()
    {
        // Up to five restore attempts, stopping early once the active interface no longer uses
        // loopback DNS. The final warning is logged even if all five fail.
        for (int i = 0; i < 5; i++)
        {
            // Retry DNS setting
            SystemDNSConfigurator.RestoreSystemDNS();
            if (!DohMonitor.IsLoopbackDns(DohMonitor.GetActiveInterface())) { break; }
            _dohlogger.Warn("Failed to restore DNS address. Try again.");
        }
        _dohlogger.Warn("DoH is disabled. DNS server settings has restored.");

        // The executable check only chooses the log message; this method never stops the service.
        string dnscryptProxyExePath = GetDnscryptProxyExePath();
        if (!File.Exists(dnscryptProxyExePath))
        {
            _dohlogger.Warn("dnscrypt-proxy.exe is not found. Path:{}", dnscryptProxyExePath);
            return;
        }

        _dohlogger.Warn("DoH is disabled (DoH service is alive). ");
    }

    internal static void EnableDoH()
    {
        SystemDNSConfigurator.SetSystemDNS(IPAddress.Loopback, IPAddress.IPv6Loopback);

        using ServiceController sc = new("dnscrypt-proxy");
        // Start only requests the start and does not wait for Running.
        if (sc.Status != ServiceControllerStatus.Running)
        {
            sc.Start();
        }
        _dohlogger.Info("DoH enabled.");
    }

    internal static void SaveConfig(DnsFilterConfig config)
    {
        try
        {
            using FileStream stream = dnsFilterConfigFile.Create();
            // Create truncates the file first. Failures are only logged, so the file on disk can
            // lag behind the in-memory config.
            System.Text.Json.JsonSerializer.Serialize(stream, config);
        }
        catch (Exception ex)
        {
            _dohlogger.Warn(ex);
        }
    }

    /// <summary>
    /// True when any up adapter of a type other than loopback, tunnel or unknown, holding an IPv4
    /// unicast address, lists a loopback DNS server, IPv4 or IPv6.
    /// </summary>
    internal static bool IsLoopbackSetting() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(ni => ni is not null &&
                     ni.OperationalStatus == OperationalStatus.Up &&
                     ni.NetworkInterfaceType switch
                     {
                         NetworkInterfaceType.Loopback => false,
                         NetworkInterfaceType.Tunnel => false,
                         NetworkInterfaceType.Unknown => false,
                         _ => true
                     } &&
                     ni.GetIPProperties().UnicastAddresses.Select(x => x.Address)
                     .Any(x => x.AddressFamily == AddressFamily.InterNetwork))
    .SelectMany(interfaceInfo => interfaceInfo.GetIPProperties().DnsAddresses
    .Select(dns => new
    {
        InterfaceDescription = interfaceInfo.Description,
        DnsServer = dns,
        IsIPv4Loopback = IPAddress.IsLoopback(dns) && dns.AddressFamily == AddressFamily.InterNetwork,
        IsIPv6Loopback = IPAddress.IsLoopback(dns) && dns.AddressFamily == AddressFamily.InterNetworkV6
    }))
    .Any(resultItem => resultItem.IsIPv4Loopback || resultItem.IsIPv6Loopback);

    internal static void DeleteExistingFile()
    {
        // Matching is case-insensitive, so ".TOML" counts. Only these four extensions are removed;
        // config.json, .secret and forwarding-rules.txt stay.
        string[] targetExtensions = [".key", ".crt", ".dohkey", ".toml"];
        try
        {
            // The list is built before any deletion. The first failing delete ends the loop, and
            // the remaining files are left in place.
            List<string> targetDohFiles = [.. Directory.GetFiles(dnsFilterDirectory)
                    .Where(file => targetExtensions.Any(ext => Path.GetExtension(file).Equals(ext, StringComparison.OrdinalIgnoreCase)))];

            targetDohFiles.ForEach(file =>
            {
                File.Delete(file);
                _logger.Info("Deleted exiting setting file: " + file + " ");
            });
        }
        catch (Exception ce)
        {
            _logger.Warn($"Error occurred at existing file deletion: {ce}");
        }

    }
}
