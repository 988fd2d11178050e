/*
 * Shapes the license server's reply: a success flag and optional data with the plugin id, license
 * type and association ids. Absent fields leave Success false and Data null.
 */
using Data.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;


namespace Data.DTOs
{
    public class LicenseResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; } = false;

        [JsonProperty("data")]
        public LicenseResponseData Data { get; set; } = null;
    }

    public class LicenseResponseData
    {
        [JsonProperty("pluginId")]
        public Guid PluginId { get; set; }

        [JsonProperty("type")]
        public LicenseType Type { get; set; }

        [JsonProperty("associationId")]
        public List<Guid> AssociationId { get; set; }
    }
}
