/*
 * Lists the states a cloud device can be in, each with a snake_case JSON name; values start at 1,
 * so default(DeviceStateEnum), which is 0, matches no member.
 */
using Newtonsoft.Json;

namespace PrintServer.Cloud.Model
{
  public enum DeviceStateEnum
  {
    [JsonProperty(PropertyName = "inactive")]
    Inactive = 1,

    [JsonProperty(PropertyName = "offline")]
    Offline = 2,

    [JsonProperty(PropertyName = "online")]
    Online = 3,

    [JsonProperty(PropertyName = "not_available")]
    NotAvailable = 4,

    [JsonProperty(PropertyName = "error")]
    Error = 5,

    [JsonProperty(PropertyName = "creating")]
    Creating = 6,
  }
}
