/*
 * Each Update opens or creates the HKLM SmartSupport key and writes every config entry as a string
 * value, overwriting values of the same name. Values whose names are absent from the dictionary
 * are left in place, and an empty dictionary changes nothing.
 */
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.SmartSupport
{
    // Hands the Smart Support config to its agent through the registry.
    public class SmartSupportConfigWorker : ISmartSupportConfigObserver
    {
        public static readonly SmartSupportConfigWorker Instance = new SmartSupportConfigWorker();

        public void Update(IDictionary<string, string> config)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IXVEVO\SmartSupport"))
            {
                foreach (var entry in config)
                    key.SetValue(entry.Key, entry.Value);
            }
        }
    }
}
