/*
 * Wrapper for JSON-LD collection replies; ResolveDeviceInQueue takes the first entry of Member, or
 * null when it is empty.
 */
using Newtonsoft.Json;

namespace PrintServer.Cloud.Model
{
    public class HydraCollection<T>
    {
        [JsonProperty("hydra:member")]
        public List<T> Member = null!;

        [JsonProperty("hydra:totalItems")]
        public int TotalItems;
    }
}
