/*
 * Base class giving subclasses a log method that writes through one shared NLog logger, defaulting
 * to Info level, or to the console if the logger is null.
 */
using System;
using NLog;

namespace brabetia
{
    public class Loggable
    {
        private static NLog.Logger logger = LogManager.GetLogger("lboLogger");
        public void log(string msg, NLog.LogLevel level = default)
        {
            level = level ?? NLog.LogLevel.Info;
            if (logger != null)
            {
                logger.Log(level, msg);
            }
            else
            {
                Console.WriteLine("{0}: {1}", level, msg);
            }
        }
    }
}
