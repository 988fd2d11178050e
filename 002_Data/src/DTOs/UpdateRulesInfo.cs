using System;
using System.Collections.Generic;
using Data.Converters;
using Newtonsoft.Json;

namespace Data.DTOs
{
    /// <summary>
    /// Each rules dictionary is keyed by version, padded to four parts. A key present with a
    /// non-object value gives an empty dictionary. An absent key leaves the property null.
    /// </summary>
    public class UpdateRulesInfo
    {
        [JsonProperty("main")]
        [JsonConverter(typeof(VersionDictionaryKeyConverter<MainPluginRuleInfo>))]
        public Dictionary<Version, MainPluginRuleInfo> Main { get; set; }

        [JsonProperty("updater")]
        [JsonConverter(typeof(VersionDictionaryKeyConverter<UpdaterRuleInfo>))]
        public Dictionary<Version, UpdaterRuleInfo> Updater { get; set; }

        [JsonProperty("instance")]

        [JsonConverter(typeof(VersionDictionaryKeyConverter<InstancePluginRuleInfo>))]
        public Dictionary<Version, InstancePluginRuleInfo> Instance { get; set; }

        /// <summary>
        /// Null when "sdkInfo" is absent.
        /// </summary>
        [JsonProperty("sdkInfo")]
        public SdkInfo SdkInfo { get; set; }

        /// <summary>
        /// Url сервера лицензирования
        /// </summary>
        [JsonProperty("licenseServiceUrl")]
        public string LicenseServiceUrl { get; set; }
    }
}
