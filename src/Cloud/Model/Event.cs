/*
 * Reply to creating an event; only its numeric id is read and logged.
 */
using Newtonsoft.Json;

namespace PrintServer.Cloud.Model
{
    public class Event
    {
        [JsonProperty("id")]
        public int Id;
    }
}
