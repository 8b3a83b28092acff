/*
 * Outcome of a command run: process id (-1 until set), captured output and exit code.
 */
namespace ALTEVEL.Core.Service.Client;

public class CommandResult : ActionResult
{
    public int Pid { get; set; } = -1;
    public string? Stdout { get; set; }
    public string? Stderr { get; set; }
    public int ExitCode { get; set; }
}
