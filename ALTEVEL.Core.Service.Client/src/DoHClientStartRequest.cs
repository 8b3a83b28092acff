/*
 * Installs and starts the local dnscrypt-proxy service and points the system DNS at it. Exec stops
 * early when the service is already active. Otherwise it copies the configuration, key,
 * certificate and rule files from SourcePath to DestinationPath and starts the service with the
 * copied configuration. It then sets the IPv4 and IPv6 loopback addresses as DNS servers and
 * writes a registry policy value.
 */
using System.Net;
using System.ServiceProcess;
using Microsoft.Win32;
using ALTEVEL.Core.Service.Client.Extensions;
using NLog;

namespace ALTEVEL.Core.Service.Client;

public class DoHClientStartRequest : ActionRequest
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    public override ActionType Action => ActionType.DoHStart;
    public string SourcePath { get; }
    public string DestinationPath { get; }
    public string ExePath { get; }
    public string KeyPath { get; }

    public DoHClientStartRequest(string sourcePath, string destinationPath, string exePath, string keyPath)
    {
        SourcePath = sourcePath;
        DestinationPath = destinationPath;
        ExePath = exePath;
        KeyPath = keyPath;
    }

    /// <summary>
    /// DoH 최신 버전 실행 및 서비스 설정
    /// </summary>
    /// <returns>실행된 서비스의 결과</returns>
    public override async ValueTask<ActionResult> Exec()
    {
        if (DNSCryptProxyController.IsServiceActive())
        {
            var startMessage = "DNSCrypt-Proxy service is already active.";
            _logger.Info(startMessage);
            return new ActionResult { Message = startMessage };
        }
        
        string ipAddr = Path.GetFileNameWithoutExtension(KeyPath).Split(new char[] { '_' })[1];
        // This copy sits outside the try, so a failure here is thrown from Exec; the service is
        // started with the path of the returned copy.
        var tomlFileInfo = CopyDoHFile("dnscrypt-proxy.toml");

        try
        {
            // Path.Combine returns KeyPath unchanged when it is rooted, so an absolute key path
            // ignores SourcePath.
            CopyDoHFile(KeyPath);
            CopyDoHFile(ipAddr + ".crt");
            CopyDoHFile(ipAddr + ".key");
            CopyDoHFile("forwarding-rules.txt");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to copy files! that occurred so this function will return early and DoH service will not be installed & executed !!");
            return new ActionResult { ResultCode = 1, Message = "Failed to copy files." };
        }

        _logger.Info("Files are copied.");

        int exitCode = await DNSCryptProxyController.StartService(ExePath, tomlFileInfo.FullName);
        // A non-zero service code becomes the ResultCode, and the DNS and registry steps are
        // skipped.
        if (exitCode != 0)
        {
            var failStartMessage = $"Failed to start DNSCrypt-Proxy service. code:{exitCode}";
            _logger.Warn(failStartMessage);
            return new ActionResult { ResultCode = exitCode, Message = failStartMessage };
        }

        _logger.Info("DNSCrypt-Proxy service is started.");

        SystemDNSConfigurator.SetSystemDNS(new IPAddress[] { IPAddress.Loopback, IPAddress.IPv6Loopback });
        _logger.Info("DNS server setting is changed.");
        using(var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\NetworkConnectivityStatusIndicator"))
        {
            try {
                key.SetValue("UseGlobalDNS", 1);
                _logger.Info("Registry key for Wi-Fi stability is set.");
            }
            catch (System.Security.SecurityException ex)
            {
                _logger.Error(ex, "Failed to set registry key for Wi-Fi stability.");
            }
        }

        _logger.Info("Done.");

        return new ActionResult { Message = "Success." };
    }

    private FileInfo CopyDoHFile(string fileName)
    {
        var sourceFile = new FileInfo(Path.Combine(SourcePath, fileName));
        return sourceFile.CopyToDirectory(DestinationPath, true);
    }

    private void MoveDoHFile(string fileName)
    {
        var sourceFile = new FileInfo(Path.Combine(SourcePath, fileName));
        sourceFile.MoveTo(DestinationPath, true);
    }
}
