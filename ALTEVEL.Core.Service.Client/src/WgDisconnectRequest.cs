/*
 * Removes the tunnel service for a config file and then closes its adapter, turning any exception
 * into ResultCode 1 with the message.
 */
using System.Text.Json;

namespace ALTEVEL.Core.Service.Client;

public class WgDisconnectRequest(string configFilePath) : ActionRequest
{
    public override ActionType Action => ActionType.WgDisconnect;
    public string ConfigFilePath { get; } = configFilePath;

    public override async ValueTask<ActionResult> Exec()
    {
        try
        {
            Tunnel.Service.Remove(ConfigFilePath, true);
            // Skipped when Remove throws, since both calls share one try.
            Tunnel.Driver.CloseExistingAdapter(ConfigFilePath);
            return new ActionResult
            {
                ResultCode = 0,
            };
        }
        catch (Exception e)
        {
            return new ActionResult
            {
                ResultCode = 1,
                Exception = e.Message,
            };
        }
    }

    public override ActionResult? Request()
    {
        // Waits up to 10000 ms for the reply and reads it as a plain ActionResult.
        var retstr = ProcessManagerClient.Send(JsonString, 10000);
        return JsonSerializer.Deserialize<ActionResult>(retstr);
    }
}
