namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// Writes a marked block of Hosts (host name to address) to the hosts file. RemoveHostRequest
/// removes it.
/// </summary>
public class AddHostRequest : ActionRequest
{
    public override ActionType Action => ActionType.AddHost;

    public IDictionary<string, string> Hosts { get; }

    public AddHostRequest(IDictionary<string, string> hosts)
    {
        Hosts = hosts;
    }

    public override ValueTask<ActionResult> Exec()
    {
        return HostsController.Update(Hosts);
    }
}
