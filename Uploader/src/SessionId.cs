/*
 * Session creation response; session_id is required for parsing to succeed.
 */
using Newtonsoft.Json;
using System;

namespace Uploader
{
    [Serializable]
    class SessionId
    {
        [JsonProperty(Required = Required.Always)]
        public long session_id;
    }
}
