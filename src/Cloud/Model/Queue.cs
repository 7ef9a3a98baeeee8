using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PrintServer.Cloud.Model
{
    /// <summary>
    /// Queue details. Type and Routing are nullable, so callers must handle them missing;
    /// CreateCloudPrintJob treats a null Type as PUSH.
    /// </summary>
    public class Queue : HydraItem
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("type")]
        [JsonConverter(typeof(EnumStringConverter))]
        public QueueType? Type { get; set; }

        [JsonProperty("routing")]
        [JsonConverter(typeof(EnumStringConverter))]
        public QueueRouting? Routing { get; set; }

        [JsonProperty("printPolicy")]
        public Policy? PrintPolicy { get; set; }

        /// <summary>
        /// A queue given only as its resource path, such as "/queues/59", holds just its id.
        /// </summary>
        public static implicit operator Queue(string path) => new() { Id = int.Parse(path[(path.LastIndexOf('/') + 1)..]) };
    }
}
