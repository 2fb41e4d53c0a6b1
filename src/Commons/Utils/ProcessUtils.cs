/*
 * Finds the current process's parent through a Win32_Process query on its own process id.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class ProcessUtils
    {
        // Null on any failure; WMI is not there under Mono.
        public static Process GetParentProcess()
        {
            try
            {
                string query = "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + Process.GetCurrentProcess().Id;
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    // First throws on an empty result, and GetProcessById throws when the parent
                    // has exited. Both end in the catch and give null.
                    var process = searcher.Get().Cast<ManagementBaseObject>().First();
                    return Process.GetProcessById(Convert.ToInt32(process["ParentProcessId"]));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
