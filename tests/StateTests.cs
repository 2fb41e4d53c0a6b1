/*
 * Tests of the enabled flag and the state file: a disabled property halting a run, migration of an
 * older version's state, HashStore's validation results, and FileVersioning transactions.
 * Transactions keep writes in memory until Commit, and Reset drops both the pending writes and the
 * file.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using Xunit;
using ExitCode = IXVEVO.TouchpointAnalyticsClient.Core.TouchpointAnalyticsClientApplication.ExitCode;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class StateTests : CoreTest
    {
        [Fact]
        public void DisabledApplicationHalts()
        {
            // Enabled=False in the properties file is enough on its own, because
            // ApplicationEnabled ANDs it with the state flag.
            Write(TouchpointAnalyticsClientPropertiesIni.BackingFile, "[Application]\nEnabled=False\n");
            Assert.Equal(ExitCode.DISABLED, Run());
            Assert.Contains("is Disabled", Log);
            Assert.True(HasEvent(WindowsEventCodes.APPLICATION_EXIT));
        }

        [Fact]
        public void V3StateIsMigrated()
        {
            // The older version's folder sits beside DataPath under the same parent.
            string v3Path = Path.Combine(Path.GetDirectoryName(DataPath), "Touchpoint Analytics Client V3");
            Write(Path.Combine(v3Path, "TouchpointAnalyticsClientState.ini"), "[State]\nApplicationEnabled=False\n");

            // The migrated ApplicationEnabled=False stops the run, the old folder is deleted and
            // the new state file carries a matching digest.
            Assert.Equal(ExitCode.DISABLED, Run());
            Assert.False(Directory.Exists(v3Path));
            Assert.Equal(HashStore.HashMatchingResult.DIGESTMATCHES, HashStore.Instance.Validate(TouchpointAnalyticsClientStateIni.BackingFile));
        }

        [Fact]
        public void HashStoreTellsUnknownMatchingAndTamperedFiles()
        {
            string file = Path.Combine(DataPath, "file.ini");
            Write(file, "[State]\n");
            // A file that was never stored reports FILEDOESNTEXIST even though it exists on disk.
            // It reports the same after deletion.
            Assert.Equal(HashStore.HashMatchingResult.FILEDOESNTEXIST, HashStore.Instance.Validate(file));

            HashStore.Instance.Store(file);
            Assert.Equal(HashStore.HashMatchingResult.DIGESTMATCHES, HashStore.Instance.Validate(file));
            // EvilAfoot stays false while digests match and turns true on the first mismatch.
            Assert.False(HashStore.Instance.EvilAfoot);

            File.AppendAllText(file, "TransmissionEnabled=True\n");
            Assert.Equal(HashStore.HashMatchingResult.DIGESTDOESNTMATCH, HashStore.Instance.Validate(file));
            Assert.True(HashStore.Instance.EvilAfoot);

            File.Delete(file);
            Assert.Equal(HashStore.HashMatchingResult.FILEDOESNTEXIST, HashStore.Instance.Validate(file));
        }

        [Fact]
        public void WritesStayInMemoryUntilCommit()
        {
            FileVersioning.Instance.BeginTransaction();
            // Inside the transaction the new value is already readable through the properties
            // class, but no file exists yet.
            TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;
            Assert.False(File.Exists(TouchpointAnalyticsClientStateIni.BackingFile));
            Assert.False(TouchpointAnalyticsClientProperties.ApplicationEnabled);

            FileVersioning.Instance.Commit();
            // Spaces are stripped so the check holds with or without spaces around the equals
            // sign. Commit also records a matching digest.
            Assert.Contains("ApplicationEnabled=False", File.ReadAllText(TouchpointAnalyticsClientStateIni.BackingFile).Replace(" ", ""));
            Assert.Equal(HashStore.HashMatchingResult.DIGESTMATCHES, HashStore.Instance.Validate(TouchpointAnalyticsClientStateIni.BackingFile));
        }

        [Fact]
        public void ResetDropsPendingWriteAndFile()
        {
            // The write before the transaction gives Reset a file to remove. The pending
            // ApplicationEnabled write is dropped too, so Commit writes nothing and the flag reads
            // as enabled by default.
            TouchpointAnalyticsClientStateIni.TransmissionEnabled = false;
            FileVersioning.Instance.BeginTransaction();
            TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;

            TouchpointAnalyticsClientStateIni.Reset();
            FileVersioning.Instance.Commit();
            Assert.False(File.Exists(TouchpointAnalyticsClientStateIni.BackingFile));
            Assert.True(TouchpointAnalyticsClientStateIni.ApplicationEnabled);
        }
    }
}
