using System.IO.Pipes;
using NLog;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// Hands one word to the running client through its pipe (LocalProcServer).
    /// </summary>
    public static class LocalProcClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static string PipeName { get; } = "vclt_localproc_ipc_" + Environment.UserName;

        /// <summary>
        /// False when no client is listening or the word could not be written.
        /// </summary>
        public static bool SendProc(string proc)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                pipe.Connect(1000);
                using var writer = new StreamWriter(pipe);
                writer.WriteLine(proc);
                writer.Flush();
                return true;
            }
            catch (Exception ex)
            {
                logger.Info(ex, "SendProc failed. proc:{0}", proc);
                return false;
            }
        }
    }
}
