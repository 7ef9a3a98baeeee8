/*
 * Envelope pairing a channel name with typed data, serialized to JSON by ToString. The
 * parameterless constructor needs T to have a public parameterless constructor.
 */
using Newtonsoft.Json;

namespace PrintServer.Socket.Model;

public class Message<T> : IMessage
{
    public Message()
    {
        Data = (T)Activator.CreateInstance(typeof(T))!;
    }

    public Message(string channel, T data)
    {
        Channel = channel;
        Data = data;
    }

    [JsonProperty("channel")] public string Channel { get; set; } = null!;
    [JsonProperty("data")] public T Data { get; set; } = default!;

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }
}
