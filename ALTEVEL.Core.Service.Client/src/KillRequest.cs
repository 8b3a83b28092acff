/*
 * Ends a single process by id and reports whether such a process existed.
 */
using System.Diagnostics;
using NLog;

namespace ALTEVEL.Core.Service.Client;

public class KillRequest : ActionRequest
{
    public override ActionType Action => ActionType.Kill;
    public int Pid { get; }

    public KillRequest(int pid)
    {
        Pid = pid;
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public override ValueTask<ActionResult> Exec()
    {
        logger.Info($"KillRequest.Exec PID:{Pid}");
        var result = new ActionResult();
        try
        {
            // GetProcessById throws ArgumentException when no process has this id; that case still
            // returns ResultCode 0 with the message no_process.
            using var process = Process.GetProcessById(Pid);
            // Kill ends only this process, not its children.
            process.Kill();
            logger.Info($"KillRequest.Exec success. PID:{Pid}");
            result.Message = "success";
        }
        catch (ArgumentException)
        {
            logger.Info($"There are no process associated with the PID. PID:{Pid}");
            result.Message = "no_process";
        }
        catch (Exception ex)
        {
            logger.Warn(ex, $"KillRequest.Exec failed. PID:{Pid}");
            throw;
        }

        result.ResultCode = 0;

        return ValueTask.FromResult(result);
    }
}
