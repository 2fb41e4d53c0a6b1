/*
 * Builds the path of the properties INI in the application data folder, which the properties class
 * reads and the tests write directly. Reset removes it through the FileVersioning singleton.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    public static class TouchpointAnalyticsClientPropertiesIni
    {
        public static readonly string BackingFile = Path.Combine(TouchpointAnalyticsClientConstants.ApplicationDataPath, "TouchpointAnalyticsClientProperties.ini");

        public static void Reset()
        {
            FileVersioning.Instance.Delete(BackingFile);
        }
    }
}
