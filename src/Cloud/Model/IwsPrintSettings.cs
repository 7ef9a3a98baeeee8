/*
 * Print settings carried in a cloud job's settings object. Each field maps one snake_case key and
 * stays null when the reply leaves it out, so callers can tell an unset option from false or zero.
 */
using Newtonsoft.Json;
using System;

namespace PrintServer.Cloud.Model
{
    public class IwsPrintSettings
    {
        [JsonProperty("num_of_set")]
        public int? NumOfSet;

        [JsonProperty("paper_tray")]
        public int? PaperTray;

        [JsonProperty("duplex")]
        public bool? Duplex;

        [JsonProperty("grayscale")]
        public bool? Grayscale;

        [JsonProperty("hole_punch")]
        public int? HolePunch;

        [JsonProperty("staple")]
        public string? Staple;

        [JsonProperty("layout")]
        public string? Layout;
        
        [JsonProperty("toner_save")]
        public string? TonerSave;

        [JsonProperty("folding")]
        public string? Folding;

        [JsonProperty("orientation")]
        public string? Orientation;

        [JsonProperty("binding")]
        public string? Binding;

        [JsonProperty("collate")]
        public bool? Collate;

        [JsonProperty("media_type")]
        public string? MediaType;

        [JsonProperty("media_weight")]
        public string? MediaWeight;

        [JsonProperty("username")]
        public string? Username;

        /// <summary>
        /// Starts as an empty array, so a reply without this key leaves it empty instead of null.
        /// </summary>
        [JsonProperty("read_only")]
        public string[] ReadOnly = Array.Empty<string>();
    }
}
