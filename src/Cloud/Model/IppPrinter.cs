/*
 * IPP endpoint and thumbprint string of a device, filled from either device key.
 */
using Newtonsoft.Json;
using System;

namespace PrintServer.Cloud.Model
{
    public class IppPrinter
    {
        [JsonProperty("endpoint")]
        public Uri endpoint { get; set; }

        [JsonProperty("thumbprint")]
        public string thumbprint { get; set; }
    }
}
