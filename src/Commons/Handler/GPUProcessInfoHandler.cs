/*
 * Kills each process named TouchpointAnalyticsClientGPU.exe whose parent process id equals the
 * given id, as listed by a Win32_Process query.
 */
using System;
using System.Diagnostics;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    public class GPUProcessInfoHandler
    {
        // WMI finds the children; it throws under Mono.
        public void KillGpuProcessByParentId(int parentId)
        {
            string query = "SELECT ProcessId FROM Win32_Process WHERE Name = 'TouchpointAnalyticsClientGPU.exe' AND ParentProcessId = " + parentId;
            using (var searcher = new ManagementObjectSearcher(query))
            {
                // If a child exits before GetProcessById runs, that call throws ArgumentException,
                // which stops the loop and reaches the caller.
                foreach (ManagementBaseObject process in searcher.Get())
                    Process.GetProcessById(Convert.ToInt32(process["ProcessId"])).Kill();
            }
        }
    }
}
