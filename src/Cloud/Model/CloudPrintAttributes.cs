/*
 * Print settings parsed from a job's header, sent as the print.settings attributes when a cloud
 * job is created.
 */
using Newtonsoft.Json;

namespace PrintServer.Cloud.Model
{
    public class CloudPrintAttributes
    {
        [JsonProperty("settings")]
        public Dictionary<string, object> Settings = null!;

        [JsonProperty("read_only")]
        public Dictionary<string, bool> ReadOnly = null!;

        [JsonProperty("hidden")]
        public bool? Hidden = null!;
    }
}
