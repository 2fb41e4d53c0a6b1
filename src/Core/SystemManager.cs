/*
 * Tells the TA service over a named pipe that the core is running and reports whether the core
 * should carry on. Instance holds no state, and each call opens a new InterProcessCommunication
 * client.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    public class SystemManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SystemManager));

        public static readonly SystemManager Instance = new SystemManager();

        // False only when the TA service answers that the system is shutting down.
        public bool NotifyCoreStatus()
        {
            try
            {
                var client = new InterProcessCommunication();
                // When no pipe is connected, no message is sent and the result is true.
                return !client.NamePipeConnected || client.SendMessage("CoreRunning") != "ShuttingDown";
            }
            catch (Exception e)
            {
                // A failure while talking to the service is logged and handled like an absent
                // service, so it never stops the core.
                LOG.Warn("Unable to notify the TA service: " + e.Message);
                return true;
            }
        }
    }
}
