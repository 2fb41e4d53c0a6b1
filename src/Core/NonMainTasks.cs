/*
 * Runs one-off maintenance outside the main collection work. It moves V3 data into this version's
 * folder, disables the V3 scheduled task and silently uninstalls the client through Windows
 * Installer. External tools run hidden through RunHidden, which waits for each one to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using IXVEVO.TouchpointAnalyticsClient.TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    public static class NonMainTasks
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NonMainTasks));

        private const string ClientUpgradeCode = "{CF0864B2-B80E-481D-B24B-5FDFB784A2FC}";
        /// <summary>
        /// Sibling of the application data folder: the IXVEVO folder under common application data
        /// plus "Touchpoint Analytics Client V3".
        /// </summary>
        private static readonly string V3DataPath = Path.Combine(Path.GetDirectoryName(TouchpointAnalyticsClientConstants.ApplicationDataPath), "Touchpoint Analytics Client V3");

        // Moves the V3 State and Properties files in where this version has none, then drops the V3 folder.
        public static void MigrateV3DataIfNeeded()
        {
            if (!Directory.Exists(V3DataPath))
                return;
            foreach (string file in new[] { TouchpointAnalyticsClientStateIni.BackingFile, TouchpointAnalyticsClientPropertiesIni.BackingFile })
            {
                string v3File = Path.Combine(V3DataPath, Path.GetFileName(file));
                // A file this version already has is not replaced, and the V3 copy is then lost
                // with the folder delete below.
                if (File.Exists(v3File) && !File.Exists(file))
                {
                    Directory.CreateDirectory(TouchpointAnalyticsClientConstants.ApplicationDataPath);
                    File.Move(v3File, file);
                    // Registering the digest lets a later HashStore.Validate on the moved file
                    // report DIGESTMATCHES rather than FILEDOESNTEXIST.
                    HashStore.Instance.Store(file);
                    LOG.Info("Migrated V3 data file " + file);
                }
            }
            // Errors from moving or deleting are not caught and reach the caller.
            Directory.Delete(V3DataPath, true);
        }

        public static void DisableV3Task()
        {
            try
            {
                // Only a failure to start schtasks is caught. Its exit code is ignored, so a
                // missing task goes unreported.
                RunHidden("schtasks.exe", "/Change /TN \"\\IXVEVO\\Touchpoint Analytics Client V3\" /DISABLE");
            }
            catch (Exception e)
            {
                LOG.Warn("Unable to disable the V3 task: " + e.Message);
            }
        }

        public static bool Uninstall()
        {
            try
            {
                string productCode = TaInstallerUtils.GetProductcodefromUpgradecode(ClientUpgradeCode);
                if (string.IsNullOrEmpty(productCode))
                {
                    LOG.Error("No installed product found for upgrade code " + ClientUpgradeCode);
                    return false;
                }
                // Only exit code 0 counts as success, so msiexec's 3010, success with a restart
                // needed, returns false.
                return RunHidden("msiexec.exe", "/x " + productCode + " /qn") == 0;
            }
            catch (Exception e)
            {
                LOG.Error("Unable to uninstall: " + e.Message);
                return false;
            }
        }

        private static int RunHidden(string fileName, string arguments)
        {
            // UseShellExecute must be false for CreateNoWindow to take effect.
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using (Process process = Process.Start(startInfo))
            {
                // Blocks with no timeout until the tool exits.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
