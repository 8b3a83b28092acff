/*
 * Reports whether the tunnel for a config file is connected, judged by how old the first peer's
 * last handshake is. Request sends the query with a 3000 ms timeout, and Exec answers it.
 */
using System.Text.Json;

namespace ALTEVEL.Core.Service.Client;

public class WgGetStatusRequest(string configFilePath) : ActionRequest
{
    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    public override ActionType Action => ActionType.WgGetStatus;
    public string ConfigFilePath { get; } = configFilePath;

    public override WgGetStatusResult? Request()
    {
        var retstr = ProcessManagerClient.Send(JsonString, 3000);
        return JsonSerializer.Deserialize<WgGetStatusResult>(retstr);
    }

    public override ValueTask<ActionResult> Exec()
    {
        try
        {
            using (var adapter = Tunnel.Service.GetAdapter(ConfigFilePath))
            {
                Tunnel.Driver.AdapterHandle.Interface config = adapter.GetConfiguration();
                WgConnectionStatus status;
                // An adapter with no peers throws here and goes to the catch path, which reports
                // Disconnected.
                var lastHandshake = config.Peers[0].LastHandshake;
                _logger.Debug("LastHandshake: {}", lastHandshake);
                // A handshake from 2 minutes ago gives Connected, and one from 4 minutes ago gives
                // Disconnected.
                if (DateTime.UtcNow - lastHandshake > TimeSpan.FromMinutes(3))
                {
                    status = WgConnectionStatus.Disconnected;
                }
                else
                {
                    status = WgConnectionStatus.Connected;
                }

                return new ValueTask<ActionResult>(new WgGetStatusResult(status));
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
            // Any failure, including a missing adapter, still returns Disconnected, and ResultCode
            // 1 tells it apart from a normal disconnected reading.
            return new ValueTask<ActionResult>(new WgGetStatusResult(WgConnectionStatus.Disconnected)
            {
                ResultCode = 1,
                Exception = e.Message,
            });
        }
    }
}

public class WgGetStatusResult(WgConnectionStatus status) : ActionResult
{

    public WgConnectionStatus Status { get; } = status;
}
