/*
 * Local print job states, each with a snake_case JSON name. Several names also occur in
 * CloudPrintJobState with other numbers: QUEUED is 2 here but Queued is 12 there, and 2 there is
 * Printing. A numeric cast between the two enums therefore gives the wrong state, so map them by
 * name.
 */
using Newtonsoft.Json;

namespace PrintServer.Model
{
  public enum PrintJobState
  {
    [JsonProperty(PropertyName = "spooling")]
    SPOOLING = 1,
    [JsonProperty(PropertyName = "queued")]
    QUEUED = 2,
    [JsonProperty(PropertyName = "uploading")]
    UPLOADING = 3,
    [JsonProperty(PropertyName = "failed")]
    FAILED = 4,
    [JsonProperty(PropertyName = "transmitted")]
    TRANSMITTED = 5,
    [JsonProperty(PropertyName = "canceled")]
    CANCELED = 6,
    [JsonProperty(PropertyName = "deleted")]
    DELETED = 7,
    [JsonProperty(PropertyName = "transmitting")]
    TRANSMITTING = 8,
    [JsonProperty(PropertyName = "uploaded")]
    UPLOADED = 9,
  }
}
