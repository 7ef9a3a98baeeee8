/*
 * Job type (pull, push, direct) and routing (cloud, local), each with a snake_case JSON name. Pull
 * and Push share the numbers 1 and 2 with QueueType; Direct has no queue counterpart.
 */
using Newtonsoft.Json;

namespace PrintServer.Cloud.Model
{

  public enum PrintJobType
  {
    [JsonProperty(PropertyName = "pull")]
    Pull = 1,

    [JsonProperty(PropertyName = "push")]
    Push = 2,

    [JsonProperty(PropertyName = "direct")]
    Direct = 3,
  }

  public enum PrintJobRouting
  {
    [JsonProperty(PropertyName = "cloud")]
    Cloud = 1,

    [JsonProperty(PropertyName = "local")]
    Local = 2,
  }
}
