/*
 * Request body carrying one print job, under JSON key printJob.
 */
using Newtonsoft.Json;
using PrintServer.Model;

namespace PrintServer.Socket.Model;

public class ConfigurePrintJobRequest
{
    [JsonProperty("printJob")] public PrintJob PrintJob { get; set; } = null!;
}
