/*
 * Decides whether data may be collected from the consent value in the HKLM Privacy\Consents key,
 * and logs who asked.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public static class AnalyticsShouldHelper
    {
        // The privacy settings app records the consent.
        public static bool ShouldCollect(IAnalyticsConsentHelper asker, ILog log)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IXVEVO\Privacy\Consents"))
            {
                // Only a value whose text is "1" counts. A DWORD 1 or a string "1" gives true,
                // while a missing key, a missing value or "true" gives false.
                bool consent = key?.GetValue("TouchpointAnalytics")?.ToString() == "1";
                log.InfoFormat("Consent asked by {0}: {1}", asker.Name, consent);
                return consent;
            }
        }
    }
}
