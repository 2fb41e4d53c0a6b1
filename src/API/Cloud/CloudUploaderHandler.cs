/*
 * Talks to the cloud endpoint named by the cloud.url setting. Authenticate posts the machine name
 * and client version, keeps the returned token and returns the server's ControlInterventionLevel.
 * Process then posts the raw bytes of each given file to the upload path. Both go through Post,
 * which adds a Bearer header once a token is held, so Authenticate has to run before Process on
 * the same instance. Process uploads nothing while the state file marks transmission as disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    public class CloudUploaderHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudUploaderHandler));

        /// <summary>
        /// Null until Authenticate succeeds, and while it is null Post sends no Authorization
        /// header.
        /// </summary>
        private string _token;

        public ControlInterventionLevel Authenticate()
        {
            string request = JsonConvert.SerializeObject(new { deviceId = Environment.MachineName, version = TouchpointAnalyticsClientConstants.ApplicationVersion });
            JObject reply = JObject.Parse(Post("authenticate", Encoding.UTF8.GetBytes(request)));
            _token = (string)reply["token"];
            // Enum.Parse is case-sensitive here, so it throws if the reply value is missing or
            // names no member.
            return (ControlInterventionLevel)Enum.Parse(typeof(ControlInterventionLevel), (string)reply["controlInterventionLevel"]);
        }

        public void Process(List<FileInfo> files, bool deleteAfterUpload)
        {
            if (!BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled)
            {
                LOG.Warn("Transmission is disabled, nothing is uploaded");
                return;
            }
            // A failed Post throws out of the loop, so that file stays on disk and the later files
            // are not tried.
            foreach (FileInfo file in files)
            {
                Post("upload?name=" + Uri.EscapeDataString(file.Name), File.ReadAllBytes(file.FullName));
                LOG.Info("Uploaded " + file.Name);
                if (deleteAfterUpload)
                    file.Delete();
            }
        }

        private string Post(string path, byte[] body)
        {
            string url = TaConfigurationFile.Instance.ReadString("cloud.url");
            if (string.IsNullOrEmpty(url))
                throw new InvalidOperationException("No cloud.url is configured");
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (_token != null)
                    client.Headers[HttpRequestHeader.Authorization] = "Bearer " + _token;
                // TrimEnd leaves exactly one slash at the join, so a configured URL with or
                // without a trailing slash gives the same request address.
                return Encoding.UTF8.GetString(client.UploadData(url.TrimEnd('/') + "/" + path, body));
            }
        }
    }
}
