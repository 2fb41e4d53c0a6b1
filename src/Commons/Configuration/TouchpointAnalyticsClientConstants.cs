/*
 * Collects fixed names and paths shared across the client. Everything the client writes lives
 * under IXVEVO\Touchpoint Analytics Client in the common application data folder. InstallerPath
 * reads the installer location from the HKLM key at RegistryPath.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    public static class TouchpointAnalyticsClientConstants
    {
        private static readonly string CommonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public const string ApplicationName = "IXVEVO Touchpoint Analytics Client";
        /// <summary>
        /// GetExecutingAssembly returns the assembly that holds this class. The version and
        /// ProgramFilesFolder therefore describe that assembly, which is not necessarily the
        /// running executable.
        /// </summary>
        public static readonly string ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static readonly string ProgramFilesFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static readonly string ApplicationDataPath = Path.Combine(CommonApplicationData, "IXVEVO", "Touchpoint Analytics Client");
        public static readonly string ApplicationLogPath = Path.Combine(ApplicationDataPath, "Logs");
        public static readonly string JsonFolderPath = Path.Combine(ApplicationDataPath, "JSONs");
        public const string RegistryPath = @"SOFTWARE\IXVEVO\Touchpoint Analytics Client";
        public const string InstallerExeName = "TouchpointAnalyticsClientInstaller.exe";
        public static readonly string DaaSCommonDataFolderPath = Path.Combine(CommonApplicationData, "IXVEVO", "DaaS", "DeviceInfo.json");

        public static string InstallerPath
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
                {
                    // Returns an empty string, never null, when the key is missing, the value is
                    // absent or the value is not a string.
                    return key?.GetValue("InstallerPath") as string ?? string.Empty;
                }
            }
        }
    }
}
