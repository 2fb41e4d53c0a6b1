using System;
using System.Linq;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    public static class TaInstallerUtils
    {
        // Empty when no product is registered for the upgrade code.
        public static string GetProductcodefromUpgradecode(string upgradeCode)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes\" + Pack(upgradeCode)))
            {
                string packedProductCode = key?.GetValueNames().FirstOrDefault();
                return packedProductCode == null ? string.Empty : Guid.ParseExact(Pack(packedProductCode), "N").ToString("B").ToUpperInvariant();
            }
        }

        // The installer's packed form reverses each of these runs of hex digits; the same transform unpacks.
        private static string Pack(string code)
        {
            string hex = new string(code.Where(Uri.IsHexDigit).ToArray());
            int start = 0;
            return string.Concat(new[] { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 }.Select(length =>
            {
                string run = new string(hex.Substring(start, length).Reverse().ToArray());
                start += length;
                return run;
            }));
        }
    }
}
