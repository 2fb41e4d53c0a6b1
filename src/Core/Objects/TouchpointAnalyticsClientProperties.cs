using IXVEVO.TouchpointAnalyticsClient.Commons.ExtensionMethod;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    public static class TouchpointAnalyticsClientProperties
    {
        private static readonly IniFile PropertiesFile = new IniFile(TouchpointAnalyticsClientPropertiesIni.BackingFile);

        // A remote disable is kept in the state file, so it halts later runs too.
        public static bool ApplicationEnabled
        {
            get { return (PropertiesFile.Read("Application", "Enabled").ToNullableBool() ?? true) && TouchpointAnalyticsClientStateIni.ApplicationEnabled; }
        }

        public static string LogLevel
        {
            get { return PropertiesFile.Read("Logging", "Level") ?? "INFO"; }
        }
    }
}
