/*
 * Cloud-side state of a print job, deserialized from print-jobs replies and kept on the local job.
 * Transitions and progress updates change it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PrintServer.Cloud.Model
{
    //{
    //    "id": 1984,
    //    "state": "NEW",
    //    "device": {
    //        "@type": "Device",
    //        "id": 2,
    //        "ipp_printer": {
    //            "endpoint": "ipp://203.0.113.10/ipp/print"
    //        }
    //    },
    //    "queue": "/queues/59",
    //    "fileName": "test.pdf",
    //    "trackingId": "1c1a487f-17d4-43dc-a3c0-e9650603f188",
    //    "routing": "LOCAL",
    //    "count": 0,
    //    "progress": 0,
    //    "attributes": [],
    //    "settings": {
    //        "num_of_set": 1,
    //        "username": "jdoe",
    //        "confirmation_required": false
    //    }
    //}
    public class CloudPrintJob : HydraItem
    {
        /// <summary>
        /// Enum values are read from their string form by EnumStringConverter.
        /// </summary>
        [JsonProperty("state")]
        [JsonConverter(typeof(EnumStringConverter))]
        public CloudPrintJobState State;

        [JsonProperty("fileName")]
        public string FileName = null!;

        [JsonProperty("trackingId")]
        public string TrackingId = null!;

        [JsonProperty("routing")]
        [JsonConverter(typeof(EnumStringConverter))]
        public PrintJobRouting Routing;

        [JsonProperty("progress")]
        public int Progress;

        [JsonProperty("attributes")]
        public dynamic? Attributes;

        [JsonProperty("settings")]
        public IwsPrintSettings? PrintSettings;

        [JsonProperty("device")]
        public Device Device = null!;

        [JsonProperty("queue")]
        public Queue Queue = null!;


        /// <summary>
        /// Returned by job creation when the service answers 410 Gone. Its id of -1 and its Deleted
        /// state mark a job that no longer exists. It is one shared instance, so changing its
        /// fields changes it for every holder.
        /// </summary>
        public static readonly CloudPrintJob Deleted = new()
        {
            Id = -1,
            State = CloudPrintJobState.Deleted,
        };
    }
}
