/*
 * Request body holding an optional device under JSON key device.
 */
using Newtonsoft.Json;
using PrintServer.Cloud.Model;
using PrintServer.Model;

namespace PrintServer.Socket.Model;

public class DeviceRequest
{    
    [JsonProperty("device")] public Device? Device { get; set; }

}
