using Data.Abstractions;
using Newtonsoft.Json;

namespace Data.Extentions
{
    /// <summary>
    /// Converts by writing data to JSON text and reading it back as T. Members match by JSON name,
    /// and anything T lacks is dropped.
    /// </summary>
    public static class JsonExtensions
    {
        /// <summary>
        /// Десериализует класс реализуемый IConsoleAppMessageData в конкретный класс T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <returns></returns>
        public static T? Deserialize<T>(this IConsoleAppMessageData data)
            => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(data));
    }
}
