/*
 * Shape of settings.json as read by Newtonsoft.Json; each property maps to the JSON key in its
 * attribute, and SettingsHelper copies only the values that are present and valid into its static
 * settings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Get.Front.SamplePlugin.Dtos
{
    public class Settings
    {
        [JsonProperty("mainPluginName")]
        public string MainPluginName { get; set; }
        [JsonProperty("localPath")]
        public string LocalPath { get; set; }
        [JsonProperty("rulesUrl")]
        public string RulesUrl { get; set; }
        [JsonProperty("pluginPathUrl")]
        public string PluginPathUrl { get; set; }
        [JsonProperty("updaterFullName")]
        public string UpdaterFullName { get; set; }
        [JsonProperty("updaterPathUrl")]
        public string UpdaterPathUrl { get; set; }
        /// <summary>
        /// Kept as text; SettingsHelper parses it as a TimeSpan and ignores it when parsing fails.
        /// </summary>
        [JsonProperty("updatePeriodTime")]
        public string UpdatePeriodTime { get; set; }
        /// <summary>
        /// Nullable, like the other flags, so a missing key can be told apart from false and the
        /// default kept.
        /// </summary>
        [JsonProperty("allowPreview")]
        public bool? AllowPreview { get; set; }
        [JsonProperty("isNeedForceUpdate")]
        public bool? IsNeedForceUpdate { get; set; }
        [JsonProperty("updateWhenCafeSassionClosed")]
        public bool? UpdateWhenCafeSassionClosed { get; set; }
        /// <summary>
        /// Kept as text; SettingsHelper parses it as a DateTime and ignores it when parsing fails.
        /// </summary>
        [JsonProperty("updateInTime")]
        public string UpdateInTime { get; set; }
        [JsonProperty("additionalInfo")]
        public Dictionary<string, object> AdditionalInfo { get; set; }
        [JsonProperty("partnersUrl")]
        public string PartnersUrl { get; set; }
        [JsonProperty("checkLicenseUrl")]
        public string CheckLicenseUrl { get; set; }
        /// <summary>
        /// Must match a member name of Data.Enums.UpdaterType, such as "None", "AutoRepo" or
        /// "Server".
        /// </summary>
        [JsonProperty("updaterType")]
        public string UpdaterType { get; set; }
        [JsonProperty("tag")]
        public List<string> Tag { get; set; }
        [JsonProperty("useTerminalId")]
        public bool? UseTerminalId { get; set; }
        /// <summary>
        /// The JSON key is spelled differently from the property name; only the key in the
        /// attribute matters when reading the file.
        /// </summary>
        [JsonProperty("usersAssociations")]
        public List<Guid> UsersAssotiations { get; set; }
    }
}
