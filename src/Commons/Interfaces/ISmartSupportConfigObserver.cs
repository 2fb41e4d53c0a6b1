/*
 * Receives the Smart Support key/value map from SmartSupportConfigDownloader.Notify.
 */
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface ISmartSupportConfigObserver
    {
        void Update(IDictionary<string, string> config);
    }
}
