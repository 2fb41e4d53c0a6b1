/*
 * Tests of the start-up guards: self-validation of an unsigned build, refusal to run under an
 * account other than the system one, the crash switch that exits before start-up logging, and a
 * direct signature check of the unsigned executable. Most of these run
 * TouchpointAnalyticsClient.exe rather than Run's default program.
 */
using System.Diagnostics;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;
using ExitCode = IXVEVO.TouchpointAnalyticsClient.Core.TouchpointAnalyticsClientApplication.ExitCode;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class StartTests : CoreTest
    {
        [Fact]
        public void UnsignedBuildStopsAtSelfValidation()
        {
            // Runs the real executable rather than the default program, so the signature check
            // applies. The start-up message is logged before validation fails.
            Assert.Equal(ExitCode.SELF_VALIDATION_FAILED, Run("TouchpointAnalyticsClient.exe"));
            Assert.True(HasEvent(WindowsEventCodes.SELF_CHECK_REPORTED_ERROR));
            Assert.Contains("Starting IXVEVO Touchpoint Analytics Client", Log);
        }

        [Fact]
        public void OtherAccountThanSystemQuits()
        {
            // A copy that nobody can reach, with an event folder nobody can write.
            foreach (string file in Directory.GetFiles(BinPath, "*.dll"))
                File.Copy(file, Path.Combine(TempPath, Path.GetFileName(file)));
            File.Copy(Path.Combine(BinPath, "TouchpointAnalyticsClient.exe"), Path.Combine(TempPath, "TouchpointAnalyticsClient.exe"));
            // Opening the permissions lets the nobody account read the copied binaries and write
            // its event files under TempPath.
            Process.Start("chmod", "-R a+rwx " + TempPath).WaitForExit();

            // runuser starts the copy as the nobody account.
            Assert.Equal(ExitCode.NOT_RUNNING_UNDER_SYSTEM, Run(Path.Combine(TempPath, "TouchpointAnalyticsClient.exe"), "nobody"));
            Assert.Contains("Not running under system account", Events);
        }

        [Fact]
        public void CrashSwitchExitsBeforeAnythingElse()
        {
            Write(Path.Combine(DataPath, "TestingProperties.ini"), "[Testing]\nTestEnableCoreCriticalCrash=True\n");
            Assert.Equal(ExitCode.DISABLED, Run());
            // Not even the start-up message reaches the log, so the switch is checked before
            // anything else.
            Assert.DoesNotContain("Starting", Log);
        }

        [Fact]
        public void UnsignedFileFailsSignatureCheck()
        {
            var unsigned = new FileInfo(Path.Combine(BinPath, "TouchpointAnalyticsClient.exe"));
            // The key string is passed as given, and the unsigned executable must fail against it.
            Assert.False(SecurityUtils.VerifyFileSignature(unsigned, "s+xVuPmY5VsNWS51m3Y/WS4k1NvLefTTEsiQkAuoBQZbOGqVYtPyVpO3MnM8aP9pjwnWFEB9OYJUsWEbWbF2Cw=="));
        }
    }
}
