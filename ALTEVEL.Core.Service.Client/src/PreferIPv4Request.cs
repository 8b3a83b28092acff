/*
 * Writes 0x20 as the DisabledComponents value under the Tcpip6 parameters key in HKLM, creating
 * the key if it is absent. Any failure, such as missing rights, returns ResultCode 1 with the
 * exception text.
 */
using Microsoft.Win32;

namespace ALTEVEL.Core.Service.Client;

public class PreferIPv4Request : ActionRequest {
  public override ActionType Action => ActionType.PreferIPv4;

  public override ValueTask<ActionResult> Exec() {
    try {
      using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters")) {
        key.SetValue("DisabledComponents", 0x20);
      }

      return new ValueTask<ActionResult>(new ActionResult { ResultCode = 0 });
    } catch ( Exception ex ) {
      return new ValueTask<ActionResult>(new ActionResult { ResultCode = 1, Message = ex.Message, Exception = ex.ToString() });
    }
  }
}
