/*
 * JSON shapes for segment responses: the check returns key/value pairs of hash and id, and a
 * single upload returns one required segment_id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Uploader
{
    [Serializable]
    class SegmentIdElement
    {
        [JsonProperty(PropertyName = "key", Required = Required.Always)]
        public string sha256;

        [JsonProperty(PropertyName = "value")]
        public long segmentId;
    }

    [Serializable]
    class SegmentIds
    {
        public List<SegmentIdElement> segment_ids = null;
    }

    [Serializable]
    class SegmentId
    {
        [JsonProperty(Required = Required.Always)]
        public long segment_id;
    }
}
