using Data.Abstractions;
using System.Globalization;

namespace Data.DTOs
{
    /// <summary>
    /// The class name, spelling included, is the discriminator
    /// ConsoleAppMessageDataConverter.ReadJson switches on. FrontProcessId is a plain int, so 0
    /// when absent.
    /// </summary>
    public class ConsoleAppDataUpdateMainRequest : IConsoleAppMessageData
    {
        /// <summary>
        /// Текущая культура
        /// </summary>
        public CultureInfo Culture { get; set; }

        /// <summary>
        /// Id процесса фронта
        /// </summary>
        public int FrontProcessId { get; set; }

        /// <summary>
        /// Путь в локальном хранилище (для iikoFront)
        /// </summary>
        public string LocalPath { get; set; }

        /// <summary>
        /// Имя устанавливаемого плагина
        /// </summary>
        public string PluginName { get; set; }

        /// <summary>
        /// Требуется ли перезапустить фронт после устнаовки плагина
        /// </summary>
        public bool RestartAfterUpdate { get; set; }
    }
}
