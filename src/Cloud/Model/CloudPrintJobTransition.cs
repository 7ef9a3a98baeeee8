using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PrintServer.Cloud.Model
{
    /// <summary>
    /// Reply to an event posted to a job's transitions; HandleEvent copies its State and Progress
    /// onto the cached cloud job.
    /// </summary>
    public class CloudPrintJobTransition : HydraItem
    {
        [JsonProperty("state")]
        [JsonConverter(typeof(EnumStringConverter))]
        public CloudPrintJobState State;

        [JsonProperty("event")]
        [JsonConverter(typeof(EnumStringConverter))]
        public CloudPrintJobState Event;

        [JsonProperty("progress")]
        public int Progress;
    }
}
