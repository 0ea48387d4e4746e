using System;
using System.Collections.Generic;
using System.Net;

namespace Uploader
{
    /// <summary>
    /// The link to the editor at the URL given on the command line: a GET there answers the
    /// Artifacts as JSON, and every report is POSTed there as JSON (see README).
    /// </summary>
    public class UnityIntercom
    {
        [Serializable]
        public class Artifacts
        {
            public string[] paths;
            public List<string> files;
        }

        private readonly string url;
        private Artifacts artifacts;

        public UnityIntercom(string url)
        {
            this.url = url;
        }

        public Artifacts RequestArtifacts()
        {
            using (var client = new WebClient())
            {
                artifacts = Utils.FromJSON<Artifacts>(client.DownloadString(url));
            }
            return artifacts;
        }

        /// <summary>
        /// The explicit file list that came with the artifacts, or null when there is none.
        /// </summary>
        public List<string> ExtractListOfFiles()
        {
            return (artifacts != null) ? artifacts.files : null;
        }

        public void ReportStatus(float progress)
        {
            Send(Utils.ToJSON(new { progress = progress }));
        }

        public void ReportStatus(bool success, string message)
        {
            Send(Utils.ToJSON(new { success = success, message = message }));
        }

        /// <summary>
        /// Called from parallel uploads, so each report has its own client. A report the editor
        /// does not take is logged and the upload goes on.
        /// </summary>
        private void Send(string json)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.UploadString(url, json);
                }
            }
            catch (WebException e)
            {
                Console.WriteLine("Failed to report {0} -> {1}", json, Utils.WebExceptionToString(e));
            }
        }
    }
}
