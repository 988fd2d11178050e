using Data.Converters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Data.DTOs
{
    /// <summary>
    /// "minRefVersion" and "maxRefVersion" bound the instance plugin version here. In
    /// InstancePluginRuleInfo and UpdaterRuleInfo the same JSON names bound the main plugin
    /// version. The meaning comes from which rules dictionary the entry is in.
    /// </summary>
    public class MainPluginRuleInfo : PluginRuleInfo
    {
        /// <summary>
        /// Мин. версия плагина экземпляра
        /// </summary>
        [JsonProperty("minRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MinInstancePluginVersion { get; set; }

        /// <summary>
        /// Макс. версия плагина экземпляра
        /// </summary>
        [JsonProperty("maxRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MaxInstancePluginVersion { get; set; }
    }

    /// <summary>
    /// ForTegs and ForTerminals stay null when their keys are absent, and an empty array gives an
    /// empty list. The spelling "forTegs" is the wire name.
    /// </summary>
    public class InstancePluginRuleInfo : PluginRuleInfo
    {
        /// <summary>
        /// Теги терминалов
        /// </summary>
        [JsonProperty("forTegs")]
        public List<string> ForTegs { get; set; }

        /// <summary>
        /// Идентификаторы терминалов
        /// </summary>
        [JsonProperty("forTerminals")]
        public List<Guid> ForTerminals { get; set; }

        /// <summary>
        /// Мин. версия основного плагина
        /// </summary>
        [JsonProperty("minRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MinMainPluginVersion { get; set; }

        /// <summary>
        /// Макс. версия основного плагина
        /// </summary>
        [JsonProperty("maxRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MaxMainPluginVersion { get; set; }

    }

    /// <summary>
    /// Derives straight from RuleInfo, so an updater rule has no sdkVersion.
    /// </summary>
    public class UpdaterRuleInfo : RuleInfo
    {
        /// <summary>
        /// Мин. версия основного плагина
        /// </summary>
        [JsonProperty("minRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MinMainPluginVersion { get; set; }

        /// <summary>
        /// Макс. версия основного плагина
        /// </summary>
        [JsonProperty("maxRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MaxMainPluginVersion { get; set; }
    }

    /// <summary>
    /// SdkVersion is compared as text, with no version padding applied.
    /// </summary>
    public class PluginRuleInfo : RuleInfo
    {
        /// <summary>
        /// Версия Sdk для плагина
        /// </summary>
        [JsonProperty("sdkVersion")]
        public string SdkVersion { get; set; }
    }

    /// <summary>
    /// "depricated" and the other JSON names are wire names, and renaming them stops values being
    /// read. An unparseable updateTo becomes null through VersionConverter instead of failing the
    /// whole document.
    /// </summary>
    public class RuleInfo
    {
        /// <summary>
        /// Устарела ли версия
        /// </summary>
        [JsonProperty("depricated")]
        public bool Depricated { get; set; }

        /// <summary>
        /// Обновиться до версии
        /// </summary>
        [JsonProperty("updateTo")]
        [JsonConverter(typeof(VersionConverter))]
        public Version UpdateTo { get; set; }

        /// <summary>
        /// Обязательно обновить для версий
        /// </summary>
        [JsonProperty("forcedFor")]
        [JsonConverter(typeof(VersionsListConverter))]
        public List<Version> ForcedFor { get; set; }

        /// <summary>
        /// Является ли версия превью версией
        /// </summary>
        [JsonProperty("isPreview")]
        public bool IsPreview { get; set; }
    }
}
