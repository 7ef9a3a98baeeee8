/*
 * A queue's print policy, whose settings map keeps each value as dynamic JSON.
 */
using Newtonsoft.Json;

namespace PrintServer.Cloud.Model
{
    public class Policy : HydraItem
    {
        [JsonProperty("settings")]
        public Dictionary<string, dynamic> Settings { get; set; } = null!;
    }
}
