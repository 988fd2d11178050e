/*
 * Converts JSON version values to and from a list of System.Version. Reading accepts either an
 * array of strings or a single string, and passes each value through VersionHelper before parsing.
 * Writing always emits an array.
 */
using Data.Helpers;
using Newtonsoft.Json;

namespace Data.Converters;

public class VersionsListConverter : JsonConverter<List<Version>>
{
    public override List<Version> ReadJson(JsonReader reader, Type objectType, List<Version> existingValue, bool hasExistingValue,
        JsonSerializer serializer)
    {
        var result = new List<Version>();

        if (reader.TokenType == JsonToken.StartArray)
        {
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndArray) break; // Stop reading at the end of the array

                var versionString = reader.Value?.ToString();
                versionString = VersionHelper.EnsureFullVersionFormat(versionString);
                // Entries that fail to parse are dropped silently, so a malformed element shrinks
                // the list instead of throwing.
                if (Version.TryParse(versionString, out var version))
                    result.Add(version);
            }
        }
        else if (reader.TokenType == JsonToken.String)
        {
            var versionString = reader.Value?.ToString();
            versionString = VersionHelper.EnsureFullVersionFormat(versionString);
            if (Version.TryParse(versionString, out var version))
                result.Add(version);
        }

        // Any other token, such as null or a number, yields an empty list rather than null.
        return result;
    }

    public override void WriteJson(JsonWriter writer, List<Version> value, JsonSerializer serializer)
    {
        writer.WriteStartArray();
        foreach (var version in value)
        {
            writer.WriteValue(version?.ToString());
        }
        writer.WriteEndArray();
    }
}
