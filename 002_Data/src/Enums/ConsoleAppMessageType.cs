/*
 * Marks messages as request or response, serialized as names rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Data.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum ConsoleAppMessageType
{
    Request = 1,
    Response = 2
}
