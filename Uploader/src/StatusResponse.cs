/*
 * Result of the asset-segment and confirm requests: a success flag plus optional error details
 * reported by the server.
 */
using Newtonsoft.Json;
using System;

namespace Uploader
{
    [Serializable]
    class StatusResponseError
    {
        [JsonProperty]
        public string message;

        [JsonProperty]
        public string type;

        [JsonProperty]
        public int code;

        [JsonProperty]
        public int error_subcode;

        [JsonProperty]
        public string error_user_title;

        [JsonProperty]
        public string error_user_msg;

        [JsonProperty]
        public string fbtrace_id;
    }

    [Serializable]
    class StatusResponse
    {
        [JsonProperty]
        public bool success;

        [JsonProperty]
        public StatusResponseError error;

        /// <summary>
        /// Shows the error code, message and type when an error is present, and otherwise only the
        /// success flag.
        /// </summary>
        public override string ToString()
        {
            if (error == null)
                return "[StatusResponse] success = " + success;
            return string.Format("[StatusResponse] ERROR #{0} {1} type {2})", error.code, error.message, error.type);
        }
    }
}
