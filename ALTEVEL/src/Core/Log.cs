using NLog;

namespace ALTEVEL.Core
{
    /// <summary>
    /// The client's shared logger. The optional second argument names the calling method and is
    /// written in front of the message.
    /// </summary>
    public static class Log
    {
        private static readonly Logger logger = LogManager.GetLogger("ALTEVEL");

        public static void Debug(string message)
        {
            logger.Debug(message);
        }

        public static void Debug(string message, string method)
        {
            logger.Debug("[{0}] {1}", method, message);
        }

        public static void Info(string message)
        {
            logger.Info(message);
        }

        public static void Info(string message, string method)
        {
            logger.Info("[{0}] {1}", method, message);
        }

        public static void Warn(string message, string method)
        {
            logger.Warn("[{0}] {1}", method, message);
        }
    }
}
