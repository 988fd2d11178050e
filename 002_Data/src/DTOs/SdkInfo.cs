using Newtonsoft.Json;

namespace Data.DTOs
{
    /// <summary>
    /// Revision is a long and reads as 0 when absent.
    /// </summary>
    public class SdkInfo
    {
        /// <summary>
        /// Ревизия файла
        /// </summary>
        [JsonProperty("revision")]
        public long Revision { get; set; }

        /// <summary>
        /// Относительная ссылка на папку со сдк
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
