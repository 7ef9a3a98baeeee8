/*
 * Base for cloud resources, giving each its numeric id from JSON.
 */
using Newtonsoft.Json;

namespace PrintServer.Cloud.Model
{
    public class HydraItem
    {
        [JsonProperty("id")]
        public int Id;
    }
}
