/*
 * Writes an entry to the Windows Application log under the client's name. When a diagnostic source
 * is given, it also writes a copy prefixed with className to that source's log. Event ids come
 * from WindowsEventCodes.
 */
using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class EventLogUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventLogUtils));

        public static void WriteEntryInEvents(string message, EventLogEntryType type, WindowsEventCodes code, string className = null,
            EventLogEntryType diagnosticType = EventLogEntryType.Error, string diagnosticSource = null, string diagnosticLog = "IXVEVO Analytics")
        {
            try
            {
                WriteEntry(TouchpointAnalyticsClientConstants.ApplicationName, "Application", message, type, code);
                // A null className leaves a diagnostic message that starts with ": ".
                if (diagnosticSource != null)
                    WriteEntry(diagnosticSource, diagnosticLog, className + ": " + message, diagnosticType, code);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed. If the first write throws, the diagnostic
                // copy is not attempted.
                LOG.Error("Unable to write the event " + code + ": " + e.Message);
            }
        }

        private static void WriteEntry(string source, string log, string message, EventLogEntryType type, WindowsEventCodes code)
        {
            // Creating a source registers it for the given log and needs administrative rights.
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, log);
            EventLog.WriteEntry(source, message, type, (int)code);
        }
    }
}
