using System.Diagnostics;
using System.ServiceProcess;

namespace ALTEVEL.Win.Service
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "/wgservice")
            {
                var cts = new CancellationTokenSource();
                _ = UIProcessWatcher(int.Parse(args[2]), args[1], cts.Token);
                if (!Tunnel.Service.Run(args[1]))
                    Environment.Exit(1);
                cts.Cancel();
            }
            else if (Environment.UserInteractive)
            {
                try
                {
                    new ProcessManagerService(args).TestStartupAndStop(args);
                }
                catch (Exception e)
                {
                    // ServiceBase itself is Windows only (PlatformNotSupportedException elsewhere).
                    NLog.LogManager.GetCurrentClassLogger().Error(e, "Debug mode could not start.");
                }
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                new ProcessManagerService(args)
                };
                ServiceBase.Run(ServicesToRun);
            }
        }
        private static async Task UIProcessWatcher(int pid, string confFile, CancellationToken ct)
        {
            try
            {
                try
                {
                    await Process.GetProcessById(pid).WaitForExitAsync(ct);
                }
                catch (ArgumentException)
                {
                    //Process.GetProcessById() throws if the process has already exited: the tunnel has no owner either.
                }
                Tunnel.Service.Remove(confFile, false);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e, "Failed to remove the tunnel.");
            }

        }
    }
}
