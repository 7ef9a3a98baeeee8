/*
 * Request body with an optional print job configuration under JSON key printJobConfiguration.
 */
using Newtonsoft.Json;
using PrintServer.Model;
using Newtonsoft.Json.Linq;

namespace PrintServer.Socket.Model;

public class ConfigureRequest
{    
    [JsonProperty("printJobConfiguration")] public PrintJobConfiguration? PrintJobConfiguration { get; set; }

}
