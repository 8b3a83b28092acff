/*
 * Passes null to HostsController.Update and returns its result unchanged.
 */
namespace ALTEVEL.Core.Service.Client;

public class RemoveHostRequest : ActionRequest
{
  public override ActionType Action => ActionType.RemoveHost;

  public override ValueTask<ActionResult> Exec()
  {
    return HostsController.Update(null);
  }
}
