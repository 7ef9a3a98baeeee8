/*
 * Reply envelope serialized with requestId, connectionId, success and data. Success starts true,
 * so a reply is marked as failed only when code sets it false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrintServer.Socket
{
    public class Response<T> : IResponse
    {
        [JsonProperty("requestId")]
        public string RequestId { get; set; }

        [JsonProperty("connectionId")]
        public string ConnectionId { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        public Response()
        {
            Success = true;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
