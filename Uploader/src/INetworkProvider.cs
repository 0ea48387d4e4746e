using System;
using System.Collections.Specialized;

namespace Uploader
{
    /// <summary>
    /// How FB sends its requests; each returns the reply body and throws on a failed request.
    /// </summary>
    interface INetworkProvider
    {
        String GET(String url);

        String POST(string url, NameValueCollection data);

        String POSTSegment(string url, NameValueCollection data, byte[] segmentData);
    }
}
