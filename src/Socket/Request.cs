/*
 * JSON envelope for a command, holding client id, request id, command name and typed data;
 * Connection is left out of the JSON and is set after parsing.
 */
using Newtonsoft.Json;
using System;

namespace PrintServer.Socket
{
    public class Request<T> : IRequest
    {
        /// <summary>
        /// Json.NET picks this public parameterless constructor when deserializing, so T must have
        /// a parameterless constructor, and RequestId holds only what the JSON provides.
        /// </summary>
        [Obsolete("Use Request(string command, T data)")]
        public Request()
        {
            Data = (T)Activator.CreateInstance(typeof(T));
        }

        public Request(string command, T data)
        {
            Command = command;
            Data = data;
            RequestId = Guid.NewGuid().ToString();
        }

        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        [JsonIgnore]
        public IConnection Connection { get; set; }

        [JsonProperty("requestId")]
        public string RequestId { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
