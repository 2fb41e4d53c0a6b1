/*
 * Collects machine facts and fixed-drive details and serializes each provider to JSON. Each
 * provider that fits the size limit is written to its own timestamped file in the JSON folder, and
 * the written files are returned. A provider over the limit is logged and skipped, so the list may
 * hold fewer than two files or none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Json
{
    public class JsonBuilder
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JsonBuilder));

        /// <summary>
        /// Byte limit on each provider's UTF-8 JSON. A zero or negative limit skips every provider.
        /// </summary>
        private readonly int _maxJsonSize;

        public JsonBuilder(int maxJsonSize)
        {
            _maxJsonSize = maxJsonSize;
        }

        public List<FileInfo> GetFilesForProviders()
        {
            // Storage lists only drives that are ready and fixed, and its query runs when the
            // value is serialized below.
            var providers = new Dictionary<string, object>
            {
                { "SystemInfo", new { machineName = Environment.MachineName, osVersion = Environment.OSVersion.ToString(), processorCount = Environment.ProcessorCount,
                    is64BitOperatingSystem = Environment.Is64BitOperatingSystem, clrVersion = Environment.Version.ToString() } },
                { "Storage", DriveInfo.GetDrives().Where(drive => drive.IsReady && drive.DriveType == DriveType.Fixed)
                    .Select(drive => new { name = drive.Name, driveFormat = drive.DriveFormat, totalSize = drive.TotalSize, availableFreeSpace = drive.AvailableFreeSpace }) }
            };
            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.JsonFolderPath);
            var files = new List<FileInfo>();
            foreach (var provider in providers)
            {
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(provider.Value));
                // The comparison is strictly greater: with a 1024-byte limit, 1024 bytes is
                // written and 1500 bytes is skipped.
                if (json.Length > _maxJsonSize)
                {
                    LOG.WarnFormat("{0} JSON of {1} bytes is over the {2} byte limit, not written", provider.Key, json.Length, _maxJsonSize);
                    continue;
                }
                // A name is the provider key plus local time to the millisecond, so two runs in
                // the same millisecond reuse a name and the later write replaces the earlier file.
                var file = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.JsonFolderPath, provider.Key + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".json"));
                File.WriteAllBytes(file.FullName, json);
                files.Add(file);
            }
            return files;
        }
    }
}
