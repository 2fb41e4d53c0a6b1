/*
 * Returns true when any non-loopback, non-tunnel network interface is up, without contacting any
 * server.
 */
using System.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class NetworkUtils
    {
        public static bool InternetConnectionAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}
