/*
 * Queue type and routing with snake_case JSON names. QueueRouting does not line up with
 * PrintJobRouting by number: LOCAL is 3 here but Local is 2 there, and HYBRID has no job
 * counterpart, so convert by name.
 */
using Newtonsoft.Json;

namespace PrintServer.Cloud.Model
{

  public enum QueueType
  {
    [JsonProperty(PropertyName = "pull")]
    PULL = 1,
    [JsonProperty(PropertyName = "push")]
    PUSH = 2
  }

  public enum QueueRouting
  {
    [JsonProperty(PropertyName = "cloud")]
    CLOUD = 1,
    [JsonProperty(PropertyName = "hybrid")]
    HYBRID = 2,
    [JsonProperty(PropertyName = "local")]
    LOCAL = 3
  }
}
