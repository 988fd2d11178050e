using Data.Abstractions;
using Data.Converters;
using Newtonsoft.Json;

namespace Data.DTOs
{
    /// <summary>
    /// Inherits Success, so this message also carries it. The class name is a discriminator in
    /// ConsoleAppMessageDataConverter.
    /// </summary>
    public class ConsoleAppDataCheckUpdateResponse : ConsoleAppDataSuccesResponse, IConsoleAppMessageData
    {
        /// <summary>
        /// Требуется ли обновление основного плагина
        /// </summary>
        public bool IsNeedUpdateMainPlugin { get; set; }

        /// <summary>
        /// Требуется ли обновление плагина обновления
        /// </summary>
        public bool IsNeedUpdateUpdater { get; set; }

        /// <summary>
        /// Требуется ли обновление плагина экземпляра
        /// </summary>
        public bool IsNeedUpdateInstance { get; set; }
    }
}
