using Data.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Data.Converters
{
    /// <summary>
    /// Конвертер словаря, ключами которого являются версии
    /// </summary>
    public class VersionDictionaryKeyConverter<T> : JsonConverter<Dictionary<Version, T>>
    {
        public override Dictionary<Version, T> ReadJson(JsonReader reader, Type objectType, Dictionary<Version, T> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var result = new Dictionary<Version, T>();

            // Any token other than an object start, such as null, yields an empty dictionary,
            // never null.
            if (reader.TokenType == JsonToken.StartObject)
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndObject)
                        break;

                    string key = reader.Value?.ToString();
                    key = VersionHelper.EnsureFullVersionFormat(key);

                    if (Version.TryParse(key, out Version version))
                    {
                        reader.Read();
                        T value = serializer.Deserialize<T>(reader);
                        result[version] = value;
                    }
                    else
                        reader.Skip();
                }
            }

            return result;
        }

        public override void WriteJson(JsonWriter writer, Dictionary<Version, T> value, JsonSerializer serializer)
        {
            writer.WriteStartObject();

            foreach (var pair in value)
            {
                writer.WritePropertyName(pair.Key.ToString());
                serializer.Serialize(writer, pair.Value);
            }

            writer.WriteEndObject();
        }
    }
}
