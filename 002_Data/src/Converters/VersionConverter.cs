/*
 * Reads versions from JSON strings, padding them to four parts first, and writes them back as the
 * Version's own string.
 */
using Data.Helpers;
using Newtonsoft.Json;
using System;

namespace Data.Converters
{
    /// <summary>
    /// Конвертер версии из строки и в строку
    /// </summary>
    public class VersionConverter : JsonConverter<Version>
    {
        public override Version ReadJson(JsonReader reader, Type objectType, Version existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            string versionString = reader.Value?.ToString();
            // Padding makes "1.2" parse as 1.2.0.0. Null, or text Version.TryParse rejects, yields
            // null instead of an exception.
            versionString = VersionHelper.EnsureFullVersionFormat(versionString);

            if (Version.TryParse(versionString, out Version version))
                return version;

            return null;
        }

        public override void WriteJson(JsonWriter writer, Version value, JsonSerializer serializer)
        {
            writer.WriteValue(value != null ? value.ToString() : null);
        }
    }
}
