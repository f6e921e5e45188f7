/*
 * Two Json.NET message shapes, each carrying a "type" field plus either error and warning counts
 * or a content string, mapped to lowercase JSON keys.
 */
using Newtonsoft.Json;

namespace ExtraButtons {
    public class MarkerUpdateMessage {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("errors")]
        public int Errors { get; set; }

        [JsonProperty("warnings")]
        public int Warnings { get; set; }
    }

    public class ContentUpdateMessage {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
