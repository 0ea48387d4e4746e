/*
 * Talks to the Graph upload endpoints through a replaceable network provider, using the static
 * appId and accessToken, which the caller must set before any request. A segmented upload runs in
 * this order: open a session, ask which segment hashes the server already holds, upload the rest
 * in parallel and map hashes to segment ids, register all segment ids with the session, then
 * confirm the files with their per-file segment lists. Every request goes through SendRequest,
 * which logs the URL and form fields with the token masked and turns any exception into a null
 * response. Callers return 0 or false when no parsed response comes back.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Uploader
{
    class FB
    {
        /// <summary>
        /// Read by every URL property below, so it must be set before the first request;
        /// Program.Upload sets it.
        /// </summary>
        public static long appId = 0;
        /// <summary>
        /// Sent as a form field on every POST and embedded in the query of AppAssetSegmentsURL;
        /// SendRequest masks it in log output.
        /// </summary>
        public static string accessToken = "";
        /// <summary>
        /// Static and assignable, so requests can be routed through any other INetworkProvider;
        /// SendRequest picks GET, POST or POSTSegment on it.
        /// </summary>
        public static INetworkProvider networkProvider = new WebClientProvider();

        /// <summary>
        /// Base for every endpoint below. It is read on each access, so an environment override
        /// applies at once. It must end with a slash, because paths and appId are appended
        /// directly.
        /// </summary>
        public static string GraphURL
        {
            get
            {
                var url = Environment.GetEnvironmentVariable("UNITY_FACEBOOK_GRAPH_URL");
                if (!string.IsNullOrEmpty(url))
                {
                    return url;
                }
                return "https://graph.facebook.com/";
            }
        }

        public static string CreateSessionURL
        {
            get
            {
                return GraphURL + appId + "/upload_sessions/";
            }
        }

        public static string AppAssetSegmentsURL
        {
            get
            {
                // The token goes in the query string here because CheckSegments sends a GET with
                // no form data; the caller appends a comma-separated hash list after sha256_list=.
                return GraphURL + "app_asset_segments/?access_token=" + accessToken + "&sha256_list=";
            }
        }

        public static string UploadSegmentsURL
        {
            get
            {
                return GraphURL + appId + "/upload_segments/";
            }
        }

        public static string AssetSegmentsURL
        {
            get
            {
                return GraphURL + appId + "/asset_segments/";
            }
        }

        public static string SegmentedAssetURL
        {
            get
            {
                return GraphURL + appId + "/segmented_assets/";
            }
        }

        /// <summary>
        /// Chooses the request shape from its arguments: no data means GET, data without a segment
        /// means a form POST, and data with a segment means a segment upload. methodName only
        /// labels log lines. Returns null on any exception, so every caller must handle a null
        /// response.
        /// </summary>
        private static String SendRequest(string methodName, string url, NameValueCollection data = null, byte[] segment = null)
        {
            try
            {
                // Masks the token wherever it appears in the URL; the guard is needed because
                // Replace throws on an empty old value.
                Console.Write(string.IsNullOrEmpty(accessToken) ? url : url.Replace(accessToken, "***"));
                if (data != null)
                {
                    foreach (string key in data)
                    {
                        // Only the access_token field is masked; every other field value is
                        // printed as is.
                        Console.Write(" | {0} = {1}", key, key == "access_token" ? "***" : data[key]);
                    }
                }
                Console.WriteLine();
                String response = "";
                if (data == null)
                    response = networkProvider.GET(url);
                else if (segment == null)
                    response = networkProvider.POST(url, data);
                else
                    response = networkProvider.POSTSegment(url, data, segment);
                Console.WriteLine(" -> " + response);
                return response;
            }
            catch (System.Net.WebException e)
            {
                // Web errors are formatted by Utils.WebExceptionToString, other errors by their
                // message; in both cases the caller gets null.
                Console.WriteLine("Failed to {0}. -> {1}", methodName, Utils.WebExceptionToString(e));
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to {0} : {1}", methodName, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the new session id, or 0 when no parsed response came back; Program.Upload
        /// treats 0 as a bad token or application id.
        /// </summary>
        public static long CreateSession()
        {
            var data = new NameValueCollection
            {
                ["access_token"] = accessToken
            };
            var response = SendRequest("CreateSession", CreateSessionURL, data);
            var parsedResponse = Utils.FromJSON<SessionId>(response);
            return (parsedResponse != null) ? parsedResponse.session_id : 0;
        }

        /// <summary>
        /// Asks the server which of the given hashes it already stores and copies the returned ids
        /// onto the matching parts, so DoUpload can skip them. It returns false only when nothing
        /// could be parsed. Hashes the server leaves out keep segmentId 0. For example, with three
        /// parts and two known hashes, only one part is uploaded later. All hashes go into one GET
        /// query, so the URL grows with the number of unique segments.
        /// </summary>
        public static bool CheckSegments(HashSet<FilePartEntity> segmentsHashList)
        {
            var shaArray = String.Join(",", segmentsHashList.Select(x => x.sha256).ToArray());
            var url = AppAssetSegmentsURL + shaArray;
            var response = SendRequest("CheckSegments", url);
            var parsedResponse = Utils.FromJSON<SegmentIds>(response);
            if (parsedResponse == null)
                return false;

            // Each returned hash is compared with every part; parts with no match keep their
            // current id.
            foreach (var element in parsedResponse.segment_ids)
            {
                foreach (var part in segmentsHashList)
                {
                    if (part.sha256 != element.sha256)
                    {
                        continue;
                    }
                    part.segmentId = element.segmentId;
                }
            }
            return true;
        }

        /// <summary>
        /// Makes sure every unique segment has an id, then writes those ids onto each file's own
        /// parts. Returns the ids gathered per unique hash, which the caller registers with the
        /// session. Upload progress covers 60% of the bar, spread evenly over the segments, and
        /// starts from the number already known.
        /// </summary>
        internal static long[] DoUpload(long sessionId, HashSet<FilePartEntity> segments, ConcurrentDictionary<string, FileEntity> filesDict, UnityIntercom intercom)
        {
            // Hash-to-id map filled from several threads. The final loop fills ids into the
            // per-file parts from this map alone, and those parts need not be the same objects as
            // the ones in segments.
            ConcurrentDictionary<string, long> sha2segmentId = new ConcurrentDictionary<string, long>();
            ConcurrentDictionary<string, FilePartEntity> missingSegmentIdParts = new ConcurrentDictionary<string, FilePartEntity>();

            int uploadedFilesCount = 0;
            // Each finished segment adds one step. For example, 5 segments give 0.12 each, and the
            // third of them reports 3 × 0.12 = 0.36. The empty case avoids dividing by zero.
            float progressStep = (segments.Count != 0) ? (0.6f / segments.Count) : 0.6f; // 60%

            // Splits segments into those that already have ids and those still to upload; both
            // maps are concurrent because up to four threads write to them.
            Parallel.ForEach(segments, new ParallelOptions { MaxDegreeOfParallelism = 4 }, s =>
            {
                // if we already got segmentId in CheckSegments response - no need to upload this segment
                if (s.HasSegmentId())
                    sha2segmentId[s.sha256] = s.segmentId;
                else
                    missingSegmentIdParts[s.sha256] = s;
            });
            // Known segments count as done, so the last upload reports the whole 60%.
            uploadedFilesCount = sha2segmentId.Count;

            // Uploads at most four segments at a time. A failed upload leaves segmentId 0, so that
            // hash stays out of sha2segmentId, but the progress counter still advances.
            Parallel.ForEach(missingSegmentIdParts, new ParallelOptions { MaxDegreeOfParallelism = 4 }, keyPair =>
            {
                var sh = keyPair.Value;
                // GetData rereads the bytes from the file at upload time. A null result makes
                // UploadSegment write id 0, and success is judged by that id, not by the returned
                // bool.
                UploadSegment(sh.GetData(), out sh.segmentId);
                if (sh.HasSegmentId())
                    sha2segmentId[sh.sha256] = sh.segmentId;
                // Interlocked keeps the count exact across threads, and using the returned value
                // means each report carries its own count rather than a later one.
                int localValue = Interlocked.Increment(ref uploadedFilesCount);
                if (intercom != null)
                    intercom.ReportStatus(localValue * progressStep);
            });

            // Copies ids by hash onto each file's parts that still lack one. A part whose hash
            // never got an id is logged and stays 0, and that 0 later appears in the file's
            // confirm report.
            Parallel.ForEach(filesDict, new ParallelOptions { MaxDegreeOfParallelism = 4 }, fs =>
            {
                foreach (var seg in fs.Value.parts)
                {
                    if (!seg.HasSegmentId())
                    {
                        long segmentId;
                        if (sha2segmentId.TryGetValue(seg.sha256, out segmentId))
                            seg.segmentId = segmentId;
                        else
                            Console.WriteLine("Failed to assign segment Ids after upload. " + seg.sha256 + " not found in sha2segmentId for " + fs.Value.fullPath);
                    }
                }
            });

            // One id per unique hash that got one, in no set order; failed hashes are absent.
            return sha2segmentId.Values.ToArray();
        }


        /// <summary>
        /// Posts one segment's bytes and hands back its id through segment_id, which is 0 on every
        /// failure path: null data, null response, unparsable JSON, or an exception while parsing.
        /// </summary>
        private static bool UploadSegment(byte[] segmentData, out long segment_id)
        {
            segment_id = 0;

            if (segmentData == null)
            {
                Console.WriteLine("Failed to UploadSegment. segmentData == null");
                return false;
            }

            var data = new NameValueCollection
            {
                ["access_token"] = accessToken
            };
            var response = SendRequest("UploadSegment", UploadSegmentsURL, data, segmentData);
            if (response == null)
            {
                Console.WriteLine("Failed to UploadSegment. Response is not valid");
                return false;
            }
            try
            {
                // segment_id is marked required, so a response without it does not come back as a
                // usable SegmentId; both the null case and the catch below return false.
                var segmentUpload = Utils.FromJSON<SegmentId>(response);
                if (segmentUpload == null)
                {
                    return false;
                }
                segment_id = segmentUpload.segment_id;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to apply response of UploadSegment : " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Links all segment ids to the session in one POST. An empty array returns false without
        /// sending anything.
        /// </summary>
        public static bool AssetSegments(long sessionId, long[] allSegmentIds)
        {
            if (allSegmentIds.Length == 0)
                return false;

            // Produces a plain comma-separated list, not a JSON array; e.g. {12, 34} becomes
            // "12,34".
            string segmentIdsJson = string.Join(",", Array.ConvertAll(allSegmentIds, l => l.ToString()));

            var data = new NameValueCollection
            {
                ["access_token"] = accessToken,
                ["session_id"] = sessionId.ToString(),
                ["segment_ids"] = segmentIdsJson
            };
            var response = SendRequest("AssetSegments", AssetSegmentsURL, data);
            var parsedResponse = Utils.FromJSON<StatusResponse>(response);
            if (parsedResponse == null || !parsedResponse.success)
            {
                Console.WriteLine("Failed to AssetSegments. Response status: " + Utils.StatusJsonResponseToString(response));
                return false;
            }
            return parsedResponse.success;
        }

        /// <summary>
        /// Sends the per-file reports, keyed by relative path, as one JSON object; a null
        /// dictionary sends an empty object. Returns true only when the server reports success.
        /// </summary>
        public static bool ConfirmUpload(long sessionId, Dictionary<string, FileEntityConfirmReport> confirmDict, string assetType, string description)
        {
            string filesJson = "{}";
            if (confirmDict != null)
                filesJson = Utils.ToJSON(confirmDict);

            string jsonStr = Environment.NewLine + filesJson + Environment.NewLine;
            var data = new NameValueCollection
            {
                ["access_token"] = accessToken,
                ["session_id"] = sessionId.ToString(),
                ["description"] = description,
                ["asset_type"] = assetType,
                ["files"] = jsonStr
            };
            string response = SendRequest("ConfirmUpload", SegmentedAssetURL, data);
            var parsedResponse = Utils.FromJSON<StatusResponse>(response);
            if (parsedResponse == null || !parsedResponse.success)
            {
                Console.WriteLine("Failed to ConfirmUpload. Response status: " + Utils.StatusJsonResponseToString(response));
                return false;
            }
            return parsedResponse.success;
        }

    }
}
