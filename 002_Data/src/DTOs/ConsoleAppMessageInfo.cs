/*
 * Envelope for console app messages: type and method enums plus an optional payload, whose
 * concrete class is written and restored by ConsoleAppMessageDataConverter.
 */
using Data.Abstractions;
using Data.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Data.DTOs
{
    public class ConsoleAppMessageInfo
    {
        /// <summary>
        /// Marks this constructor for deserialization, so properties are filled through their
        /// setters instead of the three-argument constructor.
        /// </summary>
        [JsonConstructor]
        public ConsoleAppMessageInfo() { }

        public ConsoleAppMessageInfo(ConsoleAppMessageType type, ConsoleAppMethod method, IConsoleAppMessageData data = null)
        {
            Type = type;
            Method = method;
            Data = data;
        }

        [JsonProperty("type")]
        public ConsoleAppMessageType Type { get; set; }

        [JsonProperty("method")]
        public ConsoleAppMethod Method { get; set; }

        [JsonProperty("data")]
        [JsonConverter(typeof(ConsoleAppMessageDataConverter))]
        public IConsoleAppMessageData? Data { get; set; }
    }

}
