/*
 * Finds the user account that owns a process, either here through WMI in Exec or through the
 * process manager in Request. Exec looks up the Win32_Process instance with the requested id,
 * calls its GetOwner method and reads the User value. Each way this can fail maps to its own
 * ResultCode in the returned GetOwnerResult.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Management;
using NLog;

namespace ALTEVEL.Core.Service.Client;

public class GetOwnerRequest : ActionRequest
{
    public override ActionType Action => ActionType.GetOwner;
    public int Pid { get; }

    public GetOwnerRequest(int pid)
    {
        Pid = pid;
    }

    public override GetOwnerResult Request()
    {
        var response = ProcessManagerClient.Send(JsonString, 3000);
        return JsonSerializer.Deserialize<GetOwnerResult>(response);
    }

    [SupportedOSPlatform("windows")]
    public override ValueTask<ActionResult> Exec()
    {
        logger.Info($"GetOwnerRequest.Exec pid:{Pid}");
        var result = new GetOwnerResult();
        try
        {
            using (var pcls = new ManagementClass("Win32_Process"))
            {
                using (var pobjs = pcls.GetInstances())
                {
                    if (pobjs.Count <= 0) throw new WMIException(pcls.ClassPath.ClassName, $"Failed to execute Win32 process via WMI.");
                    // ProcessId is read as a boxed uint, so Pid is cast to uint; a negative Pid
                    // such as -1 becomes 4294967295 and never matches. When nothing matches, First
                    // throws InvalidOperationException, which is reported as 72.
                    string? owner = pobjs.Cast<ManagementObject>()
                        .First(m => m["ProcessId"] as uint? == (uint)Pid).InvokeMethod("GetOwner", null, null)?["User"] as string;
                    // A missing or empty User value is reported as 73.
                    if (string.IsNullOrEmpty(owner)) throw new NotFoundException("Property \"User\" not found in the process");
                    result.ResultCode = 0;
                    result.Owner = owner;
                    logger.Info("CommandProcess.GetOwner successful. owner:" + owner);
                }
            }
        }
        catch (WMIException wmiException)
        {
            result.ResultCode = 71;
            result.Message = wmiException.RawMessage;
            result.Exception = wmiException.ToString();
            result.Win32Class = wmiException.Win32Class;
            logger.Error(wmiException, $"GetOwnerRequest.Exec failed. pid:{Pid}");
        }
        catch (InvalidOperationException ioex)
        {
            result.ResultCode = 72;
            result.Message = ioex.Message;
            result.Exception = ioex.ToString();
            logger.Error(ioex, $"GetOwnerRequest.Exec failed. pid:{Pid}");
        }
        catch (NotFoundException ownernotfoundEx)
        {
            result.ResultCode = 73;
            result.Message = ownernotfoundEx.Message;
            result.Exception = ownernotfoundEx.ToString();
            logger.Error(ownernotfoundEx, $"GetOwnerRequest.Exec failed. pid:{Pid}");
        }
        catch (Exception ex)
        {
            result.ResultCode = 79;
            result.Message = ex.Message;
            result.Exception = ex.ToString();
            logger.Error(ex, $"GetOwnerRequest.Exec failed. pid:{Pid}");
        }
        return ValueTask.FromResult((ActionResult)result);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}

public class GetOwnerResult : ActionResult
{
    public string? Owner { get; set; }
    /// <summary>
    /// Serialized only when set, which Exec does for WMI failures alone.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Win32Class { get; internal set; }
}
