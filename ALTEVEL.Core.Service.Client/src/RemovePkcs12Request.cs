/*
 * Hands Path to KeyStore.RemovePkcs12 and reports 0 when the call returns, or 1 with the exception
 * text when it throws.
 */
namespace ALTEVEL.Core.Service.Client;

public class RemovePkcs12Request : ActionRequest
{
  public override ActionType Action => ActionType.RemovePkcs12;

  /// <summary>
  /// Inside this class, Path means this property rather than System.IO.Path.
  /// </summary>
  public string Path { get; }


  public RemovePkcs12Request(string path)
  {
    Path = path;
  }

  public override ValueTask<ActionResult> Exec()
  {
    try
    {
      KeyStore.RemovePkcs12(Path);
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
