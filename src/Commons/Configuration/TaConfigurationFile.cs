/*
 * Reads settings by "section.key" from TouchpointAnalyticsClientConfiguration.ini in the
 * application data folder. Reads go through IniFile, so each call reparses the file. ReadBool and
 * ReadFloat return null when the value is missing or does not parse.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExtensionMethod;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    public class TaConfigurationFile
    {
        public static readonly TaConfigurationFile Instance = new TaConfigurationFile();

        private readonly IniFile _file = new IniFile(Path.Combine(TouchpointAnalyticsClientConstants.ApplicationDataPath, "TouchpointAnalyticsClientConfiguration.ini"));

        // "section.key": the section ends at the first dot.
        public string ReadString(string key)
        {
            // A key without a dot gives -1 here, and Substring(0, -1) then throws. A key such as
            // "a.b.c" reads key "b.c" in section "a".
            int dot = key.IndexOf('.');
            return _file.Read(key.Substring(0, dot), key.Substring(dot + 1));
        }

        public bool? ReadBool(string key)
        {
            return ReadString(key).ToNullableBool();
        }

        public float? ReadFloat(string key)
        {
            return ReadString(key).ToNullableFloat();
        }
    }
}
