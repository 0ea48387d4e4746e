using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace Uploader
{
    class Utils
    {
        /// <summary>
        /// The status and, where the service answered, its reply, which carries the error.
        /// </summary>
        public static string WebExceptionToString(WebException e)
        {
            var response = e.Response as HttpWebResponse;
            if (response == null)
                return e.Status + " " + e.Message;
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return (int)response.StatusCode + " " + StatusJsonResponseToString(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Null for null, empty or unparsable text, so a reply without a Required field reads as
        /// null.
        /// </summary>
        public static T FromJSON<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException e)
            {
                Console.WriteLine("Failed to parse <{0}> : {1}", json, e.Message);
                return null;
            }
        }

        public static string ToJSON(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string StatusJsonResponseToString(string response)
        {
            var status = FromJSON<StatusResponse>(response);
            return (status != null) ? status.ToString() : response;
        }

        /// <summary>
        /// Every part of every file, one per hash.
        /// </summary>
        public static HashSet<FilePartEntity> UniqShaSegments(ConcurrentDictionary<string, FileEntity> filesDict)
        {
            return new HashSet<FilePartEntity>(filesDict.Values.SelectMany(file => file.parts));
        }

        public static string dataToString(byte[] data)
        {
            return Convert.ToHexStringLower(data);
        }

        public static string sha256(Stream stream)
        {
            return dataToString(SHA256.HashData(stream));
        }

        public static string sha256(byte[] data)
        {
            return dataToString(SHA256.HashData(data));
        }

        /// <summary>
        /// Exactly count bytes from the current position.
        /// </summary>
        public static byte[] ReadBytes(Stream stream, long count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }
    }
}
