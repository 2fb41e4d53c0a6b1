/*
 * Reads test switches from the Testing section of TestingProperties.ini. Each property read
 * reparses the file, so edits take effect on the next read.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExtensionMethod;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    public class TestingProperties
    {
        public static readonly TestingProperties Instance = new TestingProperties();

        private readonly IniFile _file = new IniFile(Path.Combine(TouchpointAnalyticsClientConstants.ApplicationDataPath, "TestingProperties.ini"));

        public bool TestMode { get { return ReadBool("TestMode"); } }

        public bool TestEnableCoreCriticalCrash { get { return ReadBool("TestEnableCoreCriticalCrash"); } }

        public bool JsonRetention { get { return ReadBool("JsonRetention"); } }

        /// <summary>
        /// Null when the value is missing or is not an integer in the current culture.
        /// </summary>
        public int? MaxJsonSize { get { return _file.Read("Testing", "MaxJsonSize").ToNullableInt(); } }

        private bool ReadBool(string key)
        {
            // A missing or unparsable switch reads as off.
            return _file.Read("Testing", key).ToNullableBool() ?? false;
        }
    }
}
