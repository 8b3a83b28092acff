/*
 * Starts a tunnel service for a config file and reports success only once the first peer completes
 * a handshake after the request began. Exec first waits for the adapter to appear and then polls
 * its configuration. Any failure removes the service in the background and returns ResultCode 1
 * with the message.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ALTEVEL.Core.Service.Client;

public class WgConnectRequest(string configFilePath, int uiPid) : ActionRequest
{
    public override ActionType Action => ActionType.WgConnect;
    public string ConfigFilePath { get; } = configFilePath;
    public int UiPid { get; } = uiPid;

    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    public override async ValueTask<ActionResult> Exec()
    {
        try
        {
            // Handshake times are compared against this start time, so an older handshake does not
            // count as a new connection.
            var now = DateTime.UtcNow;
            // サービス
            var serviceName = Tunnel.Service.Add(ConfigFilePath, true, UiPid);
            Tunnel.Driver.AdapterHandle? adapter = null;
            // Up to 10 tries with a 500 ms wait before each, about 5 seconds in all; the first
            // successful GetAdapter ends the loop.
            for (int attempts = 0; attempts < 10; attempts++)
            {
                try
                {
                    await Task.Delay(500);     // 待機
                    adapter = Tunnel.Service.GetAdapter(ConfigFilePath);
                    break;
                }
                catch
                {
                    _logger.Warn("Failed to get WireGuard adapter.");
                }
            }
            if (adapter == null)
            {
                throw new TimeoutException("Can't get WireGuard adapter.");
            }
            bool connected = false;
            using (adapter)
            {
                for (int i = 0; i < 20; i++) // 5000msec wait.
                {
                    Tunnel.Driver.AdapterHandle.Interface config = adapter.GetConfiguration();
                    // Only the first peer is checked; an adapter with no peers keeps polling until
                    // all 20 tries are used.
                    if (config.Peers.Length > 0 && config.Peers[0].LastHandshake > now)
                    {
                        _logger.Debug("now:{}, last:{}", now, config.Peers[0].LastHandshake);
                        connected = true;
                        break;
                    }
                    else
                    {
                        await Task.Delay(250).ConfigureAwait(false);
                    }
                }
            }

            if (!connected)
            {
                throw new TimeoutException("時間内に接続先V-edgeとのハンドシェイクが行われませんでした。");
            }
            return new WgConnectResult
            {
                ServiceName = serviceName,
                ResultCode = 0,
            };
        }
        catch (Exception e)
        {
            _logger.Error(e);
            // Removal is not awaited, so the failure result returns at once and errors from Remove
            // are not reported here.
            _ = Task.Run(() =>
            {
                Tunnel.Service.Remove(ConfigFilePath, true);
            });
            return new WgConnectResult
            {
                ResultCode = 1,
                Exception = e.Message,
            };
        }
    }
    public override Task<TResult> RequestAsync<TResult>()
    {
        // The timeout covers the roughly 10 seconds Exec can spend polling, plus the 3 seconds that
        // other requests wait for the service to add the tunnel and reply.
        return ProcessManagerClient.SendAsync<TResult>(JsonString, 13000);
    }
}

public class WgConnectResult : ActionResult
{
    /// <summary>
    /// Stays empty on failure, since only the success path sets it.
    /// </summary>
    public string ServiceName { get; init; } = string.Empty;
}
