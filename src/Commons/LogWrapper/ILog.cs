/*
 * Adds nothing to log4net.ILog and exists so callers depend on this wrapper type.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public interface ILog : log4net.ILog
    {
    }
}
