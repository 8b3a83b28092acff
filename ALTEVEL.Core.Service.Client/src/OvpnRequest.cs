/*
 * Starts the openvpn program with arguments built from this request's fields and watches its
 * output. Exec first kills every running process named openvpn and starts the new one with
 * redirected streams. When the proxy needs a login, it writes the user name and password to the
 * program's standard input. It returns just after the start with only the process id, while the
 * output handler keeps recent lines in buff and logs which connection stage failed on a reset.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ALTEVEL.Core.Service.Client.Enums;
using ALTEVEL.Core.Service.Client.Extension;
using Microsoft.Win32;
using NLog;

namespace ALTEVEL.Core.Service.Client;

public class OvpnRequest(string ovpnExePath) : ActionRequest
{
  public override ActionType Action => ActionType.Ovpn;
  public string OvpnExePath { get; } = ovpnExePath;
  public string ConfPath { get; init; } = string.Empty;
  public bool UseTun { get; init; } = false;
  public string VpnAddress { get; init; } = string.Empty;
  public int VpnPort { get; init; } = 443;
  public string Pkcs12Path { get; init; } = string.Empty;

  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? TlsAuthPath { get; set; }

  /// <summary>
  /// A value of zero or less adds no MTU options.
  /// </summary>
  public int Mtu { get; set; } = -1;
  public bool BlockLocal { get; set; } = false;

  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public ProxyConfig? Proxy { get; set; }

  private readonly ProcessStartInfo startInfo = new()
  {
    CreateNoWindow = true,
    UseShellExecute = false,
    RedirectStandardOutput = true,
    RedirectStandardError = true,
    RedirectStandardInput = true
  };

  private static readonly Logger logger = LogManager.GetCurrentClassLogger();
  /// <summary>
  /// Recent output lines, written and read by the output handler, which keeps running after Exec
  /// has returned.
  /// </summary>
  private readonly ConcurrentQueue<string> buff = new();
  private static readonly Regex httpOkPattern = new("HTTP/1\\.[01] 200");

  private static readonly JsonSerializerOptions jsonOpt = new()
  {
    WriteIndented = false,
    Converters = {new ProxyHashJsonConverter(), new JsonStringEnumConverter()}
  };

  public override async ValueTask<ActionResult> Exec()
  {
    var process = new Process();
    try
    {
      var processes = Process.GetProcessesByName("openvpn");
      // Each running instance is looked up again by its id and killed. If one has exited in the
      // meantime, GetProcessById throws and Exec returns the 90 failure without starting openvpn.
      foreach (var openVpnProcess in processes) using (openVpnProcess) using (var running = Process.GetProcessById(openVpnProcess.Id)) running.Kill();

      startInfo.FileName = OvpnExePath;

      foreach (var arg in VpnParams2Args()) startInfo.ArgumentList.Add(arg);

      process.StartInfo = startInfo;

      process.OutputDataReceived += (sender, e) =>
      {
        string? data = e.Data;

        if (data is null)
        {
          buff.Clear();
          logger.Info("Disconnection Received");
          process.Dispose();
          return;
        }

        if (data.Contains("MANAGEMENT: CMD 'state'"))
          logger.Debug(data);
        else
          logger.Info(data);

        // These two marker lines are never added to buff. Completion empties it, so a later reset
        // is judged only by the lines after it.
        if (data.Contains("Initialization Sequence Completed"))
        {
          buff.Clear();
        }
        else if (data.Contains("Connection reset"))
        {
          // No TCP connection gives TcpConnectionFailed, and TCP without a proxy CONNECT gives
          // TlsSessionFailed. A CONNECT with a proxy reply and an HTTP/1.x 200 line gives
          // Proxy2AGFailed, and a CONNECT otherwise gives ProxyConnectionFailed. The result is
          // only logged, and the process keeps running.
          var err = OpenVPNErrorCode.None;
          if (buff.Any(x => x.Contains("TCP connection established")))
          {
            if (buff.Any(x => x.Contains("Send to HTTP proxy: 'CONNECT")))
            {
              if (buff.Any(x => x.Contains("HTTP proxy returned:")) &&
                  buff.Any(x => httpOkPattern.IsMatch(x)))
              {
                err = OpenVPNErrorCode.Proxy2AGFailed;
              }
              else
              {
                //-- something wrong but can't specify the cause --//
                err = OpenVPNErrorCode.ProxyConnectionFailed;
              }
            }
            else
            {
              err = OpenVPNErrorCode.TlsSessionFailed;
            }
          }
          else
          {
            //-- something wrong but can't specify the cause --//
            err = OpenVPNErrorCode.TcpConnectionFailed;
          }

          if (err != OpenVPNErrorCode.None)
            logger.Warn(err);
        }
        else
        {
          // Removing one line only when more than 100 are held lets buff reach 101 lines.
          if (buff.Count > 100) buff.TryDequeue(out var _);
          buff.Enqueue(data);
        }
      };

      process.Start();
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();

      // These lines answer the stdin credential source set up in VpnParams2Args; a Domain turns
      // the name into Domain\User, matching the ntlm choice made there.
      if (Proxy != null && !string.IsNullOrEmpty(Proxy.User))
      {
        var userName = Proxy.User;
        if (!string.IsNullOrEmpty(Proxy.Domain))
        {
          userName = Proxy.Domain + "\\" + Proxy.User;
        }
        string[] inputs = [userName, Proxy.PlainPassword];
        foreach (var input in inputs)
        {
          await Task.Delay(500).ConfigureAwait(false); // 입력 사이의 지연
          await process.StandardInput.WriteLineAsync(input).ConfigureAwait(false);
          await process.StandardInput.FlushAsync().ConfigureAwait(false);
        }
      }

      var result = new CommandResult();
      result.Pid = process.Id;

      logger.Info("CommandProcess exec successful. command:{0} " +
                  "Arguments:{1} timeout:{2} pid:{3}\n",
          process.StartInfo.FileName, string.Join(' ', process.StartInfo.ArgumentList), 10000, process.Id);
      return result;
    }
    catch (Exception ex)
    {
      logger.Error(ex, "CommandRequest.Exec error. {0} {1}", process.StartInfo.FileName, process.StartInfo.Arguments);
      var failResult = new CommandResult { ResultCode = 90, Message = ex.Message, Exception = ex.ToString() };
      process?.Close();
      return failResult;
    }
  }

  private IList<string> VpnParams2Args()
  {
    List<string> args =
    [
      "--config", ConfPath, "--management", IPAddress.Loopback.ToString(), 7503.ToString(),
      "--remote", VpnAddress, VpnPort.ToString(), "--pkcs12", Pkcs12Path, "--dev", UseTun ? "tun" : "tap"
    ];

    if (UseTun)
    {
      args.AddParams("--windows-driver", "wintun");
    }

    if (!string.IsNullOrEmpty(TlsAuthPath))
    {
      args.AddParams("--tls-auth", TlsAuthPath, "1"); // [TlsAuthPath] [Key direction]
    }

    if (Proxy != null)
    {
      args.AddParams("--http-proxy", Proxy.Host, Proxy.Port.ToString());
      // With a user, openvpn is told to read the proxy credentials from stdin, using basic auth,
      // or ntlm when a Domain is set.
      if (!string.IsNullOrEmpty(Proxy.User))
      {
        args.Add("stdin");
        args.Add(string.IsNullOrEmpty(Proxy.Domain) ? "basic" : "ntlm");
      }
    }

    if (BlockLocal)
    {
      args.AddParams("--redirect-private", "block-local");
    }

    if (Mtu > 0)
    {
      args.AddParams("--mssfix", "--tun-mtu", Mtu.ToString());
    }

    return args;
  }

  /// <summary>
  /// Serializes with jsonOpt: on one line, with enums written by name and the proxy converter
  /// applied.
  /// </summary>
  public override string ToString()
  {
    return JsonSerializer.Serialize(this, jsonOpt);
  }
}
