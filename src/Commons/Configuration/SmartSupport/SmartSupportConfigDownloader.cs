/*
 * Fetches a Smart Support INI from the source named by the SmartSupport.configSource setting into
 * a fixed local file. It loads that file's SmartSupport section into a key/value map and pushes
 * the map to attached observers. DownloadOrCopyConfig refreshes the local file and then the map,
 * while ProcessLocalConfig reloads the map from whatever local file exists. Notify hands the same
 * dictionary instance to each observer. Observers must be attached and the map loaded before
 * Notify, or they receive nothing or an empty map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using IniParser.Model;
using IniParser.Parser;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.SmartSupport
{
    public class SmartSupportConfigDownloader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SmartSupportConfigDownloader));

        public static readonly SmartSupportConfigDownloader Instance = new SmartSupportConfigDownloader();

        private static readonly string LocalConfigPath = Path.Combine(TouchpointAnalyticsClientConstants.ApplicationDataPath, "SmartSupport", "SmartSupportConfig.ini");

        private readonly List<ISmartSupportConfigObserver> _observers = new List<ISmartSupportConfigObserver>();
        private readonly Dictionary<string, string> _config = new Dictionary<string, string>();

        public void Attach(ISmartSupportConfigObserver observer)
        {
            _observers.Add(observer);
        }

        public void ProcessLocalConfig()
        {
            // The map is cleared first, so a missing file or a missing section leaves it empty
            // rather than holding older values.
            _config.Clear();
            if (!File.Exists(LocalConfigPath))
                return;
            foreach (KeyData key in new IniDataParser().Parse(File.ReadAllText(LocalConfigPath))["SmartSupport"] ?? new KeyDataCollection())
                _config[key.KeyName] = key.Value;
        }

        public void DownloadOrCopyConfig()
        {
            try
            {
                string source = TaConfigurationFile.Instance.ReadString("SmartSupport.configSource");
                // An unset source returns before any reload, which leaves the map as it was.
                if (string.IsNullOrEmpty(source))
                    return;
                Directory.CreateDirectory(Path.GetDirectoryName(LocalConfigPath));
                // Only http and https addresses are downloaded. Anything else, including a
                // relative path, is treated as a file path and copied over the local file.
                if (Uri.TryCreate(source, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadFile(uri, LocalConfigPath);
                    }
                }
                else
                {
                    File.Copy(source, LocalConfigPath, true);
                }
                ProcessLocalConfig();
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed. When the fetch itself fails, the map is not
                // reloaded and keeps its previous contents.
                LOG.Warn("Unable to download or copy the Smart Support config: " + e.Message);
            }
        }

        public void Notify()
        {
            foreach (var observer in _observers)
                observer.Update(_config);
        }
    }
}
