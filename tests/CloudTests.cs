/*
 * End-to-end tests of data collection and upload. Each test starts the cloud stub, sets consent in
 * the registry and testing switches in INI files, and runs the client as a child process. It then
 * checks the exit code, the files in the stub's store, the log and the recorded events. The
 * intervention test also checks that the state file keeps a matching digest and that a later run
 * still follows what the cloud asked.
 */
using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using Xunit;
using ExitCode = IXVEVO.TouchpointAnalyticsClient.Core.TouchpointAnalyticsClientApplication.ExitCode;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class CloudTests : CoreTest
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConsentedRunUploadsProviderJsons(bool jsonRetention)
        {
            string store = StartCloud();
            GiveConsent();
            // JsonRetention decides whether the provider JSON files stay in the local JSON folder
            // after upload: two remain when it is on and none when it is off.
            Write(Path.Combine(DataPath, "TestingProperties.ini"), "[Testing]\nJsonRetention=" + jsonRetention + "\n");

            Assert.Equal(ExitCode.SUCCESS, Run());
            // Single fails unless exactly one SystemInfo file was uploaded.
            Assert.Contains(Environment.MachineName, File.ReadAllText(Directory.GetFiles(store, "SystemInfo_*.json").Single()));
            Assert.Contains("\"totalSize\"", File.ReadAllText(Directory.GetFiles(store, "Storage_*.json").Single()));
            Assert.Equal(jsonRetention ? 2 : 0, Directory.GetFiles(TouchpointAnalyticsClientConstants.JsonFolderPath).Length);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NothingIsCollectedWithoutConsent(bool privacyAppRemoved)
        {
            string store = StartCloud();
            // Consent is given, but the privacy app's install location does not exist, so the run
            // must collect nothing and must remove the consent value.
            if (privacyAppRemoved)
                GiveConsent(privacyAppInstalled: false);

            Assert.Equal(ExitCode.SUCCESS, Run());
            Assert.True(HasEvent(WindowsEventCodes.NO_DATA_COLLECTED));
            Assert.Null(GetValue(@"SOFTWARE\IXVEVO\Privacy\Consents", "TouchpointAnalytics"));
            Assert.Empty(Directory.GetFiles(store));
        }

        [Fact]
        public void OversizedJsonIsNotWritten()
        {
            string store = StartCloud();
            GiveConsent();
            // MaxJsonSize=10 is below the size of the JSONs this run produces, so no JSON is
            // written and the store stays empty.
            Write(Path.Combine(DataPath, "TestingProperties.ini"), "[Testing]\nTestMode=True\nMaxJsonSize=10\n");

            Assert.Equal(ExitCode.SUCCESS, Run());
            Assert.True(HasEvent(WindowsEventCodes.NO_FILE_TO_UPLOAD));
            Assert.Empty(Directory.GetFiles(store));
        }

        [Theory]
        [InlineData("DISABLE_UPLOADS", ExitCode.SUCCESS, ExitCode.SUCCESS)]
        [InlineData("PERMANENT_UNINSTALL", ExitCode.DISABLED_BY_CONFIGURATION, ExitCode.DISABLED)]
        [InlineData("CONTROLLED_PERMANENT_UNINSTALL", ExitCode.UNABLE_TO_UNINSTALL, ExitCode.DISABLED)]
        public void CloudInterventionIsObeyedAndKept(string intervention, ExitCode exitCode, ExitCode nextExitCode)
        {
            StartCloud(intervention);
            GiveConsent();
            Assert.Equal(exitCode, Run());
            // The state change made on the intervention must have been stored in the HashStore
            // with a matching digest.
            Assert.Equal(HashStore.HashMatchingResult.DIGESTMATCHES, HashStore.Instance.Validate(TouchpointAnalyticsClientStateIni.BackingFile));

            // The second run gets no intervention. After either uninstall it exits DISABLED and
            // uploads nothing, which shows the first run's outcome persisted. DISABLE_UPLOADS
            // still exits SUCCESS with an empty store.
            string store = StartCloud();
            Assert.Equal(nextExitCode, Run());
            Assert.Empty(Directory.GetFiles(store));
        }

        [Fact]
        public void FailedUploadWithoutCloudIsLogged()
        {
            // StartCloud is not called, so no cloud URL is configured and authentication fails,
            // yet the run still exits SUCCESS.
            GiveConsent();

            Assert.Equal(ExitCode.SUCCESS, Run());
            Assert.Contains("Error while execution the cloud manager authentication process", Log);
            Assert.True(HasEvent(WindowsEventCodes.DATA_COLLECTION_REMOTE_NONI_ACCESS_ERROR));
        }
    }
}
