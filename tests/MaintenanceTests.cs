/*
 * End-to-end tests of the client's upkeep tasks: the updater signature check, the shutdown query
 * to the TA service, copying the support configuration into the registry, repairing device
 * enrollment, process priority and trimming the log folder. A direct test also finds a product
 * code from a packed upgrade code. Each test arranges registry values and INI files, runs the
 * client once, and inspects the log, events, registry and files.
 */
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using Microsoft.Win32;
using Xunit;
using ExitCode = IXVEVO.TouchpointAnalyticsClient.Core.TouchpointAnalyticsClientApplication.ExitCode;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class MaintenanceTests : CoreTest
    {
        private const string AgentPath = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
        private const string ProductCode = "{12345678-9ABC-DEF0-1234-56789ABCDEF0}";
        private const string TmUpgradeCode = "{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}";
        private const string SmartSupportPath = @"SOFTWARE\IXVEVO\SmartSupport";
        /// <summary>
        /// The TA service stub creates this pipe file, and its existence is the stub's readiness
        /// signal.
        /// </summary>
        private const string PipePath = "/tmp/CoreFxPipe_TouchpointAnalyticsService";

        [Fact]
        public void UnsignedUpdaterIsNotStarted()
        {
            // The two bytes MZ make a file that starts like a Windows executable but carries no
            // signature.
            File.WriteAllText(Path.Combine(TempPath, TouchpointAnalyticsClientConstants.InstallerExeName), "MZ");
            SetValue(TouchpointAnalyticsClientConstants.RegistryPath, "InstallerPath", TempPath);

            Assert.Equal(ExitCode.SUCCESS, Run());
            Assert.Contains("Installer/Updater EXE is not signed", Log);
            // The event text carries the logger name Core.Program as a prefix.
            Assert.Contains("Core.Program: Installer/Updater EXE is not signed", Events);
            Assert.Contains("Finishing", Log);
        }

        [Theory]
        [InlineData(null, "Exiting core as can't connect to TA service")]
        [InlineData("", "Finishing")]
        [InlineData("--shutting-down", "System is shutting down")]
        public void ShutdownToggleAsksTheTaService(string serviceArguments, string logged)
        {
            // A pipe left over from an earlier test would look like a listening service when no
            // stub runs.
            File.Delete(PipePath);
            // With null no service is started. With "" the stub answers normally and the run
            // finishes. With --shutting-down the stub reports a shutdown, which the log must show.
            if (serviceArguments != null)
                Stub(() => File.Exists(PipePath), "ta_service.py", serviceArguments);
            Config("[general]\nisShuttingDown=true\n");
            GiveConsent();

            Assert.Equal(ExitCode.SUCCESS, Run());
            Assert.Contains(logged, Log);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SmartSupportConfigReachesTheRegistry(bool sourceExists)
        {
            string source = Path.Combine(TempPath, "SmartSupportConfig.ini");
            string localCopy = Path.Combine(DataPath, "SmartSupport", "SmartSupportConfig.ini");
            // When the source exists it must end up in the local copy. When it does not, the kept
            // local copy supplies the values. In both cases they reach the registry.
            Write(sourceExists ? source : localCopy, "[SmartSupport]\nenabled=1\nendpoint=support\n");
            Config("[SmartSupport]\nconfigSource=" + source + "\n");

            Assert.Equal(ExitCode.SUCCESS, Run());
            Assert.Equal("1", GetValue(SmartSupportPath, "enabled"));
            Assert.Equal("support", GetValue(SmartSupportPath, "endpoint"));
            Assert.True(File.Exists(localCopy));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DaasEnrollmentIsRepaired(bool installedByMsi)
        {
            // Installed by MSI: found through the upgrade code, in the 32-bit node; else in the native view.
            string uninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductCode;
            if (installedByMsi)
                RegisterProduct();
            else
                uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{24CB35EB-F445-4061-8C3A-67D5631996C5}";
            // The installed version 1.5 equals NewTPMBuildVersion under TPMRecoverKeys, while
            // TPMKeys names 2.0.
            SetValue(uninstallKey, "DisplayVersion", "1.5");
            Config("[TPMKeys]\nForceTPMHwKey=true\nNewTPMBuildVersion=2.0\n[TPMRecoverKeys]\nNewTPMBuildVersion=1.5\n");
            // Enrollment starts with both flags false, a retry count of 3 and a device ID set.
            // After the run both flags read True, the count is 0 and the DaaS data file is gone.
            SetValue(AgentPath, "HwIdEnrollment", "false");
            SetValue(AgentPath, "PersistedRetryCount", 3, RegistryValueKind.DWord);
            SetValue(AgentPath, "DeviceEnrolled", "false");
            SetValue(@"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager", "deviceID", "device");
            Write(TouchpointAnalyticsClientConstants.DaaSCommonDataFolderPath, "{}");

            Assert.Equal(ExitCode.SUCCESS, Run());
            Assert.Equal("True", GetValue(AgentPath, "HwIdEnrollment"));
            Assert.Equal("True", GetValue(AgentPath, "DeviceEnrolled"));
            // GetValue returns a DWORD boxed as int, so the expected value is the int 0.
            Assert.Equal(0, GetValue(AgentPath, "PersistedRetryCount"));
            Assert.False(File.Exists(TouchpointAnalyticsClientConstants.DaaSCommonDataFolderPath));
        }

        [Fact]
        public void ProductCodeIsFoundFromPackedUpgradeCode()
        {
            // Before registration no upgrade-code key exists, so the result is empty.
            Assert.Equal(string.Empty, TaInstallerUtils.GetProductcodefromUpgradecode(TmUpgradeCode));
            RegisterProduct();
            Assert.Equal(ProductCode, TaInstallerUtils.GetProductcodefromUpgradecode(TmUpgradeCode));
        }

        // The installer keeps ProductCode under the packed form of TmUpgradeCode, itself packed.
        private static void RegisterProduct()
        {
            // The value name unpacks to ProductCode: 87654321 reversed is 12345678, CBA9 gives
            // 9ABC, 0FED gives DEF0, and the pairs 21 43 65 87 A9 CB ED 0F give 12 34 56 78 9A BC
            // DE F0.
            SetValue(@"SOFTWARE\Classes\Installer\UpgradeCodes\0A0E4780C56E82A4B916DBA50EB8AAAB", "87654321CBA90FED21436587A9CBED0F", "");
        }

        [Fact]
        public void ProcessPriorityComesFromConfig()
        {
            Config("[ProviderThrottle]\ntaCoreProcessPriority=Idle\n");
            Assert.Equal(ExitCode.SUCCESS, Run());
            // The log text is matched exactly, so any change to that message breaks this test.
            Assert.Contains("CoreProcessPriority set in config.Set ProcessPriority of core is 'Idle'", Log);
        }

        [Fact]
        public void OldestLogsGoUntilTheFolderFits()
        {
            // The limit is 1 MB against three 1000000-byte files aged 9, 8 and 7 days. Deleting
            // old1 leaves 2000000 bytes, still over 1048576, and deleting old2 leaves 1000000, so
            // old3 stays. The run's own log is newer, so it sorts last.
            Config("[general]\nTAbacklogSizeMB=1\n");
            for (int i = 1; i <= 3; i++)
            {
                string file = Path.Combine(TouchpointAnalyticsClientConstants.ApplicationLogPath, "old" + i + ".log");
                Write(file, new string('x', 1000000));
                File.SetLastWriteTime(file, System.DateTime.Now.AddDays(i - 10));
            }

            Assert.Equal(ExitCode.SUCCESS, Run());
            var logs = Directory.GetFiles(TouchpointAnalyticsClientConstants.ApplicationLogPath, "old*").Select(Path.GetFileName);
            Assert.Equal(new[] { "old3.log" }, logs);
        }
    }
}
