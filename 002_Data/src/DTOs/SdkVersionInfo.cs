/*
 * Holds an SDK version range; both ends go through VersionConverter, so "7.5" reads as 7.5.0.0.
 */
using Data.Converters;
using Newtonsoft.Json;
using System;

namespace Data.DTOs
{
    public class SdkVersionInfo
    {
        [JsonProperty("start")]
        [JsonConverter(typeof(VersionConverter))]
        public Version Start { get; set; }

        [JsonProperty("end")]
        [JsonConverter(typeof(VersionConverter))]
        public Version End { get; set; }
    }
}
