/*
 * Opens a subkey read-only in the chosen hive and registry view, and returns null when the subkey
 * is absent.
 */
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class RegistryUtils
    {
        public static RegistryKey OpenRegistry(RegistryHive hive, RegistryView view, string subKey)
        {
            return RegistryKey.OpenBaseKey(hive, view).OpenSubKey(subKey);
        }
    }
}
