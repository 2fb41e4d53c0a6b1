/*
 * Base class for the end-to-end tests. The tests depend on xunit building a new instance for each
 * test, so the wipe runs before every test. They also depend on parallel runs being disabled,
 * because all tests share one data folder and one registry. A test writes INI files and registry
 * values, starts Python stubs and runs the client under mono. It then reads back the exit code,
 * the log file, the event files and the registry. Events are redirected into TempPath through
 * MONO_EVENTLOG_TYPE, and Dispose kills every stub the test started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Microsoft.Win32;
using ExitCode = IXVEVO.TouchpointAnalyticsClient.Core.TouchpointAnalyticsClientApplication.ExitCode;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    // Clears the program's data and registry keys, then runs it as a child process with its events kept as files.
    public abstract class CoreTest : IDisposable
    {
        protected static readonly string DataPath = TouchpointAnalyticsClientConstants.ApplicationDataPath;
        protected static readonly string BinPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new random folder for each test instance holds events, the cloud store and copied
        /// binaries.
        /// </summary>
        protected readonly string TempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<Process> _stubs = new List<Process>();

        protected CoreTest()
        {
            // The parent of DataPath is deleted, not DataPath alone, so sibling folders such as an
            // older version's state are cleared too.
            if (Directory.Exists(Path.GetDirectoryName(DataPath)))
                Directory.Delete(Path.GetDirectoryName(DataPath), true);
            // Passing false makes DeleteSubKeyTree ignore keys that do not exist.
            foreach (string key in new[] { @"SOFTWARE\IXVEVO", @"SOFTWARE\MellaDor", @"SOFTWARE\Policies\MellaDor", @"SOFTWARE\Classes\Installer", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node" })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Directory.CreateDirectory(TempPath);
        }

        public void Dispose()
        {
            // Stubs keep running after Run returns, so they are ended here.
            _stubs.ForEach(stub => stub.Kill());
        }

        protected string Events
        {
            // Joins every .log file mono wrote under TempPath, including subfolders.
            get { return string.Concat(Directory.GetFiles(TempPath, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)); }
        }

        protected static string Log
        {
            get { return File.ReadAllText(Path.Combine(TouchpointAnalyticsClientConstants.ApplicationLogPath, "TouchpointAnalyticsClient.log")); }
        }

        protected bool HasEvent(WindowsEventCodes code)
        {
            // The trailing newline is part of the match so that code 1 does not also match 12.
            return Events.Contains("InstanceID: " + (int)code + "\n");
        }

        protected ExitCode Run(string program = "TouchpointAnalyticsClient.Tests.exe", string user = null)
        {
            // Without a user this runs "mono program". With a user it runs "runuser -u user --
            // mono program", so the client runs under that account. The working directory is the
            // test binaries folder, so a bare program name resolves there.
            var start = new ProcessStartInfo(user == null ? "mono" : "runuser", (user == null ? "" : "-u " + user + " -- mono ") + program) { UseShellExecute = false, WorkingDirectory = BinPath };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + TempPath;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // The exit code is cast straight to ExitCode, which depends on the numbering in
                // TouchpointAnalyticsClientApplication.
                return (ExitCode)process.ExitCode;
            }
        }

        protected static void Write(string path, string text)
        {
            // Creates missing parent folders, since the constructor deleted the data tree.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        protected static void Config(string text)
        {
            // Replaces the whole configuration INI, so a later Config call or StartCloud discards
            // sections written earlier.
            Write(Path.Combine(DataPath, "TouchpointAnalyticsClientConfiguration.ini"), text);
        }

        protected static void SetValue(string key, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                registryKey.SetValue(name, value, kind);
            }
        }

        protected static object GetValue(string key, string name)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                // Returns null when the key or the value is missing.
                return registryKey?.GetValue(name);
            }
        }

        protected static void GiveConsent(bool privacyAppInstalled = true)
        {
            SetValue(@"SOFTWARE\IXVEVO\Privacy\Consents", "TouchpointAnalytics", "1");
            // The privacy app counts as installed only when this folder exists: BinPath does and
            // /nonexistent does not.
            SetValue(@"SOFTWARE\IXVEVO\Privacy", "InstallLocation", privacyAppInstalled ? BinPath : "/nonexistent");
        }

        // Starts a stand-in of stubs/ and waits until it serves.
        protected void Stub(Func<bool> ready, string script, string arguments = "")
        {
            // The stubs folder is four levels above the test binaries folder.
            string stubs = Path.Combine(BinPath, "..", "..", "..", "..", "stubs");
            _stubs.Add(Process.Start(new ProcessStartInfo("python3", Path.Combine(stubs, script) + " " + arguments) { UseShellExecute = false }));
            // Polls ready up to 100 times at 100 ms intervals, about 10 seconds, then returns even
            // if the stub never became ready.
            for (int i = 0; i < 100 && !ready(); i++)
                Thread.Sleep(100);
        }

        // The cloud stand-in on a free port of 127.0.0.1, with cloud.url pointing at it; returns its store.
        protected string StartCloud(string intervention = "NONE")
        {
            // Binding port 0 lets the OS pick a free port. The port is read back and released so
            // the stub can bind it.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string store = Path.Combine(TempPath, "store");
            // The stub counts as ready once a TCP connection to its port succeeds.
            Stub(() => Connects(port), "cloud.py", "--port " + port + " --store " + store + " --intervention " + intervention);
            Config("[cloud]\nurl = http://127.0.0.1:" + port + "\n");
            return store;
        }

        private static bool Connects(int port)
        {
            try
            {
                // The connection is closed at once, since only reachability matters.
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
