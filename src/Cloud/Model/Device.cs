/*
 * Device record from device queries, also embedded in job replies. The private setter lets the
 * IppPrinter property fill from either the camelCase or the snake_case key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PrintServer.Cloud.Model
{
    public class Device : HydraItem
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("model")]
        public string? Model { get; set; }

        [JsonProperty("ippPrinter")]
        public IppPrinter? IppPrinter { get; set; }

        // Job replies give the printer under its snake_case key.
        [JsonProperty("ipp_printer")]
        private IppPrinter? IppPrinterSnakeCase { set => IppPrinter = value; }

        [JsonProperty("ippEnabled")]
        public bool IppEnabled { get; set; }

        [JsonProperty("state")]
        public DeviceState? State { get; set; }
    }

    /// <summary>
    /// Both state fields are read from strings into DeviceStateEnum and stay null when the reply
    /// leaves them out.
    /// </summary>
    public class DeviceState
    {
        [JsonProperty("bg")]
        [JsonConverter(typeof(EnumStringConverter))]
        public DeviceStateEnum? Bg { get; set; }

        [JsonProperty("index")]
        [JsonConverter(typeof(EnumStringConverter))]
        public DeviceStateEnum? Index { get; set; }
    }
}
