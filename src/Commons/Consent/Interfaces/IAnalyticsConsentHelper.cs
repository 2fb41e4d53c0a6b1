/*
 * Identifies who is asking for consent, and AnalyticsShouldHelper logs Name with each answer.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces
{
    public interface IAnalyticsConsentHelper
    {
        string Name { get; }
    }
}
