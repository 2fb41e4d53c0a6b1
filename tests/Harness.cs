using IXVEVO.TouchpointAnalyticsClient.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    // The program as it starts, behind the signature check, for the tests to run as a child process.
    internal static class Harness
    {
        public static void Main(string[] args)
        {
            TaLogManagement.InitializeLog(true);
            new Program(args, mustCheckSignature: false).Run();
        }
    }
}
