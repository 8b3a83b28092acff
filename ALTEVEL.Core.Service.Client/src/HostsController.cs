using NLog;

namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// Rewrites this client's marked block in the Windows hosts file.
/// </summary>
public static class HostsController
{
    private const string BeginMark = "# BEGIN ALTEVEL";
    private const string EndMark = "# END ALTEVEL";

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private static string HostsPath => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <summary>
    /// Removes the previous block and, if hosts (host name to address) is not empty, writes a new
    /// block at the end. With null it only removes the block.
    /// </summary>
    public static ValueTask<ActionResult> Update(IDictionary<string, string>? hosts)
    {
        try
        {
            var lines = new List<string>();
            var inBlock = false;
            foreach (var line in File.ReadAllLines(HostsPath))
            {
                if (line.Trim() == BeginMark) inBlock = true;
                else if (line.Trim() == EndMark) inBlock = false;
                else if (!inBlock) lines.Add(line);
            }

            if (hosts?.Count > 0)
            {
                lines.Add(BeginMark);
                foreach (var host in hosts) lines.Add($"{host.Value}\t{host.Key}");
                lines.Add(EndMark);
            }

            File.WriteAllLines(HostsPath, lines);
            logger.Info("hosts updated. entries:{0}", hosts?.Count ?? 0);
            return new ValueTask<ActionResult>(new ActionResult { ResultCode = 0 });
        }
        catch (Exception ex)
        {
            logger.Error(ex, "hosts update failed.");
            return new ValueTask<ActionResult>(new ActionResult
            {
                ResultCode = 1, Message = ex.Message, Exception = ex.ToString()
            });
        }
    }
}
