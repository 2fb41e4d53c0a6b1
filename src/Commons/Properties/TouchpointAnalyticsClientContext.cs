/*
 * Holds a process-wide Elevated flag, which stays false until a caller sets it.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    public class TouchpointAnalyticsClientContext
    {
        public static readonly TouchpointAnalyticsClientContext Instance = new TouchpointAnalyticsClientContext();

        public bool Elevated { get; set; }
    }
}
