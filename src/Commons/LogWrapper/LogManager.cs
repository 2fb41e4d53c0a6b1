/*
 * Wraps each log4net logger in a private LogImpl subclass so that it satisfies the wrapper ILog.
 * Each GetLogger call returns a new wrapper over log4net's logger for that type, and Shutdown
 * forwards to log4net.
 */
using System;
using log4net.Core;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return new Log(log4net.LogManager.GetLogger(type).Logger);
        }

        public static void Shutdown()
        {
            log4net.LogManager.Shutdown();
        }

        private class Log : LogImpl, ILog
        {
            public Log(ILogger logger) : base(logger)
            {
            }
        }
    }
}
