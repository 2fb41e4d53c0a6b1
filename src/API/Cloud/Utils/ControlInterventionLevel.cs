/*
 * These are the levels the cloud returns from Authenticate, parsed by exact member name.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    public enum ControlInterventionLevel
    {
        NONE,
        DISABLE_UPLOADS,
        PERMANENT_UNINSTALL,
        CONTROLLED_PERMANENT_UNINSTALL
    }
}
