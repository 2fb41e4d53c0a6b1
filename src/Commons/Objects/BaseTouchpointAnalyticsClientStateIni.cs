/*
 * Keeps client state in the State section of TouchpointAnalyticsClientState.ini. Reads and writes
 * go through IniFile, and so through FileVersioning and its digest store.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExtensionMethod;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class BaseTouchpointAnalyticsClientStateIni
    {
        public static readonly string BackingFile = Path.Combine(TouchpointAnalyticsClientConstants.ApplicationDataPath, "TouchpointAnalyticsClientState.ini");

        protected static readonly IniFile StateFile = new IniFile(BackingFile);

        public static void Reset()
        {
            // Deleting through FileVersioning also drops any write still pending in a transaction.
            FileVersioning.Instance.Delete(BackingFile);
        }

        public static bool TransmissionEnabled
        {
            // A missing or unparsable value counts as enabled. The setter stores "True" or
            // "False".
            get { return StateFile.Read("State", "TransmissionEnabled").ToNullableBool() ?? true; }
            set { StateFile.Write("State", "TransmissionEnabled", value.ToString()); }
        }
    }
}
