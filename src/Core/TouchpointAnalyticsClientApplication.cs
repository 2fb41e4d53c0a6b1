/*
 * This is the client's entry point and exit path. Main starts a fresh log file for the run and
 * hands control to Program. Exit logs the exit code, shuts down logging and ends the process with
 * that code. ExitWithEventLog first writes the message to the Windows event log under the
 * application-exit event code, as an error when critical and as a warning otherwise.
 */
using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    public static class TouchpointAnalyticsClientApplication
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TouchpointAnalyticsClientApplication));

        /// <summary>
        /// The numeric values are the process exit codes, counting up from SUCCESS = 0, so DISABLED
        /// is 1 and DISABLED_BY_CONFIGURATION is 7. The tests cast a child's exit code back to this
        /// enum, so inserting or reordering members changes what each code means.
        /// </summary>
        public enum ExitCode
        {
            SUCCESS = 0,
            DISABLED,
            NOT_RUNNING_UNDER_SYSTEM,
            POWER_OPTIMIZATIONS_ERROR,
            SELF_VALIDATION_FAILED,
            UNINSTALL_SUCCESS,
            UNABLE_TO_UNINSTALL,
            DISABLED_BY_CONFIGURATION
        }

        public static void Main(string[] args)
        {
            // Passing true selects RollingMode.Once, so each run starts a new log file.
            TaLogManagement.InitializeLog(true);
            new Program(args).Run();
        }

        public static void Exit(ExitCode code, bool critical)
        {
            string message = string.Format("Exiting with {0} ({1})", code, (int)code);
            if (critical)
                LOG.Fatal(message);
            else
                LOG.Info(message);
            // Logging shuts down before Environment.Exit so that the final message is written to
            // the file.
            TaLogManagement.ShutdownLog();
            Environment.Exit((int)code);
        }

        public static void ExitWithEventLog(ExitCode code, string message, bool critical)
        {
            EventLogUtils.WriteEntryInEvents(message, critical ? EventLogEntryType.Error : EventLogEntryType.Warning, WindowsEventCodes.APPLICATION_EXIT);
            Exit(code, critical);
        }
    }
}
