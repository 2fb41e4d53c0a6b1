/*
 * Adds an application-enabled flag to the state INI inherited from the base class, stored as
 * "True" or "False" under section State. A missing value reads as enabled.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExtensionMethod;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    public class TouchpointAnalyticsClientStateIni : BaseTouchpointAnalyticsClientStateIni
    {
        public static bool ApplicationEnabled
        {
            get { return StateFile.Read("State", "ApplicationEnabled").ToNullableBool() ?? true; }
            set { StateFile.Write("State", "ApplicationEnabled", value.ToString()); }
        }
    }
}
