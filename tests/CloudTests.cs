using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using Xunit;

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
            Write(Path.Combine(DataPath, "TestingProperties.ini"), "[Testing]\nJsonRetention=" + jsonRetention + "\n");

            Assert.Equal(0, Run());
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
            if (privacyAppRemoved)
                GiveConsent(privacyAppInstalled: false);

            Assert.Equal(0, Run());
            Assert.True(HasEvent(WindowsEventCodes.NO_DATA_COLLECTED));
            Assert.Null(GetValue(@"SOFTWARE\IXVEVO\Privacy\Consents", "TouchpointAnalytics"));
            Assert.Empty(Directory.GetFiles(store));
        }

        [Fact]
        public void OversizedJsonIsNotWritten()
        {
            string store = StartCloud();
            GiveConsent();
            Write(Path.Combine(DataPath, "TestingProperties.ini"), "[Testing]\nTestMode=True\nMaxJsonSize=10\n");

            Assert.Equal(0, Run());
            Assert.True(HasEvent(WindowsEventCodes.NO_FILE_TO_UPLOAD));
            Assert.Empty(Directory.GetFiles(store));
        }

        [Theory]
        [InlineData("DISABLE_UPLOADS", 0, 0)]
        [InlineData("PERMANENT_UNINSTALL", 7, 1)]
        [InlineData("CONTROLLED_PERMANENT_UNINSTALL", 6, 1)]
        public void CloudInterventionIsObeyedAndKept(string intervention, int exitCode, int nextExitCode)
        {
            StartCloud(intervention);
            GiveConsent();
            Assert.Equal(exitCode, Run());
            Assert.Equal(HashStore.HashMatchingResult.DIGESTMATCHES, HashStore.Instance.Validate(TouchpointAnalyticsClientStateIni.BackingFile));

            string store = StartCloud();
            Assert.Equal(nextExitCode, Run());
            Assert.Empty(Directory.GetFiles(store));
        }

        [Fact]
        public void FailedUploadWithoutCloudIsLogged()
        {
            GiveConsent();

            Assert.Equal(0, Run());
            Assert.Contains("Error while execution the cloud manager authentication process", Log);
            Assert.True(HasEvent(WindowsEventCodes.DATA_COLLECTION_REMOTE_NONI_ACCESS_ERROR));
        }
    }
}
