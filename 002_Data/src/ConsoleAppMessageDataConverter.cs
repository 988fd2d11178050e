/*
 * Reads and writes the payload of console app messages by its runtime class. WriteJson stores the
 * class name under "type" next to the public properties, and ReadJson uses that name to choose
 * which of the four DTO classes to build. A class name and its string in the switch must therefore
 * stay identical, or messages stop round-tripping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Data.Abstractions;
using Data.DTOs;
using System;

public class ConsoleAppMessageDataConverter : JsonConverter<IConsoleAppMessageData>
{
    public override IConsoleAppMessageData ReadJson(
        JsonReader reader,
        Type objectType,
        IConsoleAppMessageData existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        var jsonObject = JObject.Load(reader);
        var typeName = jsonObject["type"]?.ToString();

        // A missing or unlisted "type" throws NotSupportedException rather than returning null.
        return typeName switch
        {
            "ConsoleAppDataCheckUpdateRequest" => jsonObject.ToObject<ConsoleAppDataCheckUpdateRequest>(serializer),
            "ConsoleAppDataCheckUpdateResponse" => jsonObject.ToObject<ConsoleAppDataCheckUpdateResponse>(serializer),
            "ConsoleAppDataUpdateMainRequest" => jsonObject.ToObject<ConsoleAppDataUpdateMainRequest>(serializer),
            "ConsoleAppDataSuccesResponse" => jsonObject.ToObject<ConsoleAppDataSuccesResponse>(serializer),
            _ => throw new NotSupportedException($"Unknown type: {typeName}")
        };
    }

    public override void WriteJson(JsonWriter writer, IConsoleAppMessageData value, JsonSerializer serializer)
    {
        var jsonObject = new JObject { ["type"] = value.GetType().Name };
        // Property names come from the C# names by reflection, so JsonProperty renames on these
        // DTOs, such as "success", are not used for the top level.
        var properties = value.GetType().GetProperties();

        foreach (var prop in properties)
        {
            // Сериализация полей Version как строковых
            bool isVersion = prop.PropertyType.FullName.Equals("System.Version");
            var propValue = prop.GetValue(value);
            // Version values are written as plain strings from ToString, without going through the
            // serializer.
            if (isVersion && propValue != null)
            {
                jsonObject[prop.Name] = propValue.ToString();
            }
            else if (propValue != null)
            {
                jsonObject[prop.Name] = JToken.FromObject(propValue, serializer);
            }
            else
            {
                jsonObject[prop.Name] = null;

            }
        }

        jsonObject.WriteTo(writer);
    }
}
