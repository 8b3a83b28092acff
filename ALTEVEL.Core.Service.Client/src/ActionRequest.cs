using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// Base class of the requests to the service. The client sends JsonString over the pipe with
/// Request/RequestAsync; the service runs Exec on the request that ActionFactory restores.
/// </summary>
public abstract class ActionRequest
{
    public abstract ActionType Action { get; }

    public abstract ValueTask<ActionResult> Exec();

    public virtual ActionResult? Request()
    {
        var retstr = ProcessManagerClient.Send(JsonString, 3000);
        return JsonSerializer.Deserialize<ActionResult>(retstr);
    }

    public virtual Task<TResult> RequestAsync<TResult>()
    {
        return ProcessManagerClient.SendAsync<TResult>(JsonString, 3000);
    }

    /// <summary>
    /// Serialized as the runtime type with the default options ("Action" is a number).
    /// </summary>
    [JsonIgnore]
    public string JsonString => JsonSerializer.Serialize<object>(this);
}
