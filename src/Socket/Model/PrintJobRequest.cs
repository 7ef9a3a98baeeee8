/*
 * Request body naming a print job by its id, under JSON key printJobId.
 */
using Newtonsoft.Json;

namespace PrintServer.Socket.Model;

public class PrintJobRequest
{
    [JsonProperty("printJobId")] public string PrintJobId { get; set; } = null!;
}
