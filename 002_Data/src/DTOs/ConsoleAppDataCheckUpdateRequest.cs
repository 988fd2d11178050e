using Data.Abstractions;
using Data.Converters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Data.DTOs
{
    public class ConsoleAppDataCheckUpdateRequest : IConsoleAppMessageData
    {
        /// <summary>
        /// Текущая культура
        /// </summary>
        public CultureInfo Culture { get; set; }

        /// <summary>
        /// Путь в локальном хранилище (для iikoFront)
        /// </summary>
        public string LocalPath { get; set; }

        /// <summary>
        /// Версия установленного основного плагина
        /// </summary>
        [JsonConverter(typeof(VersionConverter))]
        public Version MainPluginVersion { get; set; }

        /// <summary>
        /// Версия установленного плагина обновления
        /// </summary>
        [JsonConverter(typeof(VersionConverter))]
        public Version UpdaterPluginVersion { get; set; }

        /// <summary>
        /// Версия установленного плагина экземпляра
        /// </summary>
        [JsonConverter(typeof(VersionConverter))]
        public Version InstancePluginVersion { get; set; }

        /// <summary>
        /// Версия Front, при обновлениях зафиксировавших изменения, несовместимые с кэшем
        /// </summary>
        public string CurrentSdkVersion { get; set; }

        /// <summary>
        /// Разрешить загрузку превью версий (перестанет работать при обновлении Front)
        /// </summary>
        public bool AllowPreview { get; set; }

        /// <summary>
        /// Относительный Url обновляющего плагина
        /// </summary>
        public string UpdaterPathUrl { get; set; }

        /// <summary>
        /// Версия iikoFront
        /// </summary>
        [JsonConverter(typeof(VersionConverter))]
        public Version IikoFrontVersion { get; set; }

        /// <summary>
        /// Относительный Url устанавливаемого плагина
        /// </summary>
        public string PluginPathUrl { get; set; }

        /// <summary>
        /// Имя устанавливаемого плагина
        /// </summary>
        public string PluginName { get; set; }

        /// <summary>
        /// Поддерживаемые версии SDK для загружаемого плагина
        /// </summary>
        public List<string> SupportedSdkVersions { get; set; }

        /// <summary>
        /// Теги терминала, полученные из rms
        /// </summary>
        public List<string> Tag { get; set; }

        /// <summary>
        /// Идентификатор текущего терминала
        /// </summary>
        public Guid? TerminalId { get; set; }

        /// <summary>
        /// Разрешить загружать релизы, выпущенные конкретной террминальной группе
        /// </summary>
        public bool UseTerminalId { get; set; }
    }
}
