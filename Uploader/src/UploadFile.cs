using System.Collections.Specialized;
using System.Net.Http;

namespace Uploader
{
    class UploadFile
    {
        /// <summary>
        /// Posts the form fields and the segment bytes as multipart/form-data and returns the
        /// reply's bytes; a reply that is not a success throws.
        /// </summary>
        public static byte[] UploadFiles(string url, byte[] segmentData, NameValueCollection data)
        {
            using (var client = new HttpClient())
            using (var content = new MultipartFormDataContent())
            {
                foreach (string key in data)
                    content.Add(new StringContent(data[key]), key);
                content.Add(new ByteArrayContent(segmentData), "segment", "segment");
                var response = client.PostAsync(url, content).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }
    }
}
