/*
 * Default INetworkProvider used by FB. Form POSTs and GETs use a fresh WebClient for each call,
 * while segment uploads go through UploadFile. POST responses are decoded as UTF-8, and HTTP
 * errors reach SendRequest as WebException.
 */
using System;
using System.Collections.Specialized;

namespace Uploader
{
    class WebClientProvider : INetworkProvider
    {
        public WebClientProvider()
        {
        }
        public String POST(string url, NameValueCollection data)
        {
            using (var client = new System.Net.WebClient())
            {
                var response = client.UploadValues(url, "POST", data);
                return System.Text.Encoding.UTF8.GetString(response);
            }
        }

        public String POSTSegment(string url, NameValueCollection data, byte[] segmentData)
        {
            byte[] response = UploadFile.UploadFiles(url, segmentData, data);
            return System.Text.Encoding.UTF8.GetString(response);
        }

        public String GET(String url)
        {
            using (var client = new System.Net.WebClient())
            {
                return client.DownloadString(url);
            }
        }
    }
}
