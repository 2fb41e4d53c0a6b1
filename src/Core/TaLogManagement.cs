/*
 * Sets up log4net in code with one rolling file appender in the application log folder, a fixed
 * pattern layout and a root level read from the properties file. InitializeLog must run before log
 * output can reach the file. ShutdownLog flushes and closes the appenders, and Exit calls it just
 * before the process ends.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    public static class TaLogManagement
    {
        public static void InitializeLog(bool newLogFile)
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            layout.ActivateOptions();
            // With Size mode the file grows across runs and rolls at the appender's default
            // maximum size, keeping up to 10 backups.
            var appender = new RollingFileAppender
            {
                File = Path.Combine(TouchpointAnalyticsClientConstants.ApplicationLogPath, "TouchpointAnalyticsClient.log"),
                // Once starts a new file each run and keeps the older ones as backups.
                RollingStyle = newLogFile ? RollingFileAppender.RollingMode.Once : RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 10,
                Layout = layout
            };
            // log4net needs ActivateOptions after its properties are set, for both the layout and
            // the appender.
            appender.ActivateOptions();
            var hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            // A level name in Logging/Level that LevelMap does not know gives null, so the root
            // falls back to Info.
            hierarchy.Root.Level = hierarchy.LevelMap[TouchpointAnalyticsClientProperties.LogLevel] ?? Level.Info;
            BasicConfigurator.Configure(hierarchy, appender);
        }

        public static void ShutdownLog()
        {
            log4net.LogManager.Shutdown();
        }
    }
}
