/*
 * Repairs one DNS-over-HTTPS fault named by ErrorStatus. An invalid DNS setting is repaired by
 * pointing the system DNS back at the IPv4 and IPv6 loopback addresses. A stopped service is
 * repaired by starting the dnscrypt-proxy service and checking that it runs. Any other status
 * returns ResultCode 99 and changes nothing.
 */
using System.Net;
using System.ServiceProcess;
using ALTEVEL.Core.Service.Client.Enums;
using NLog;
using ALTEVEL.Core.Service.Client.Extensions;

namespace ALTEVEL.Core.Service.Client;

public class DohErrorFixRequest : ActionRequest
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    public override ActionType Action => ActionType.DohErrorFix;
    public string ErrorStatus { get; }
	public string SourcePath { get; }
    public string DestinationPath { get; }
    public string ExePath { get; }
    public DohErrorFixRequest(string sourcePath, string destinationPath, string exePath, string errorStatus)
    {
        SourcePath = sourcePath;
        DestinationPath = destinationPath;	// path for target fix
        ExePath = exePath;
        ErrorStatus = errorStatus;
    }
    
    /// <summary>
    /// DohErrorFix 실행
    /// </summary>
    /// <returns>수정된 항목(서비스, 시스템 설정)의 결과</returns>
    public override ValueTask<ActionResult> Exec()
    {
        var tomlFileInfo = new FileInfo(Path.Combine(DestinationPath, "dnscrypt-proxy.toml"));
        var fixMessage = "";
        // Enum.TryParse accepts member names (case-sensitive) and numeric strings. An empty or
        // misspelled status becomes Unexpected, and a number with no matching member also ends in
        // the default branch.
        DohErrorStatus dohErrorCode = Enum.TryParse(ErrorStatus, out DohErrorStatus errorCode) ? errorCode : DohErrorStatus.Unexpected;

        switch (dohErrorCode)
        {
			case DohErrorStatus.InvalidDns:
                SystemDNSConfigurator.SetSystemDNS(new IPAddress[] { IPAddress.Loopback, IPAddress.IPv6Loopback });
                _logger.Info("DNS server setting is changed.");
                break;
                
			case DohErrorStatus.DohServiceStop:
                using (ServiceController sc = new ServiceController("dnscrypt-proxy"))
                {
                    // Start throws InvalidOperationException when the service cannot be started;
                    // it is not caught here and leaves Exec.
                    sc.Start();
                    try
                    {
                        // Waits for the start, within the 3 s that the client waits for the reply.
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(2));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        // Not running yet: the check below reports it as stopped.
                    }

                    // The state after the wait decides the outcome: a service that is still not
                    // active gives ResultCode 1.
                    if (DNSCryptProxyController.IsServiceActive())
                    {
                        fixMessage = "DNSCrypt-Proxy service is active.";
                        _logger.Info(fixMessage);
                    }
                    else
                    {
                        fixMessage = "DNSCrypt-Proxy service is stopped.";
                        _logger.Info(fixMessage);
                        return ValueTask.FromResult(new ActionResult { ResultCode = 1, Message = fixMessage });
                    }
                }
                break;
                
			default:
                _logger.Info("Unexpected DoH error status. Skip ErrorFix action.");
				return ValueTask.FromResult(new ActionResult { ResultCode = 99, Message = "Error" });
        }

        _logger.Info("Done.");
        return ValueTask.FromResult(new ActionResult { Message = "DNS error fixed." });
    }
}
