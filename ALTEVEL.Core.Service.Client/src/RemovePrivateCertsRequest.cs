/*
 * Hands RasSeq to KeyStore.RemovePrivateCerts and reports ResultCode 0 when the call returns, or 1
 * with the message and full exception text when it throws.
 */
namespace ALTEVEL.Core.Service.Client;

public class RemovePrivateCertsRequest : ActionRequest
{
  public override ActionType Action => ActionType.RemovePrivateCerts;

  public string RasSeq { get; }
  
  public RemovePrivateCertsRequest(string rasSeq)
  {
    RasSeq = rasSeq;
  }

  public override ValueTask<ActionResult> Exec()
  {
    try
    {
      KeyStore.RemovePrivateCerts(RasSeq);
      return new ValueTask<ActionResult>(new ActionResult { ResultCode = 0 });
    }
    catch (Exception ex)
    {
      return new ValueTask<ActionResult>(new ActionResult
      {
        ResultCode = 1, Message = ex.Message, Exception = ex.ToString()
      });
    }
  }
}
