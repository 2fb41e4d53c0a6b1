/*
 * Lowers the current process to below-normal priority so the client gives way to other work.
 */
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core
{
    public class PowerOptimizations
    {
        public void Setup()
        {
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
        }
    }
}
