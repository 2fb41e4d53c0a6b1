/*
 * Removes the recorded consents when the privacy settings app's InstallLocation is unset or no
 * longer exists, so AnalyticsShouldHelper answers false afterwards.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public static class HPPrivacyHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HPPrivacyHelper));

        // Consent left behind by a removed privacy settings app no longer counts.
        public static void HandleAppRemoval()
        {
            string installLocation;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IXVEVO\Privacy"))
            {
                installLocation = key?.GetValue("InstallLocation") as string;
            }
            if (string.IsNullOrEmpty(installLocation) || !Directory.Exists(installLocation))
            {
                LOG.Info("The privacy settings app is gone, deleting its consents");
                // The false argument makes this a no-op when the Consents key is already gone.
                // Otherwise the whole subtree is deleted, every value included.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\IXVEVO\Privacy\Consents", false);
            }
        }
    }
}
