/*
 * Response that carries only a success flag; the check-update response inherits it, so that flag
 * travels in those messages too.
 */
using Data.Abstractions;
using Newtonsoft.Json;

namespace Data.DTOs
{
    public class ConsoleAppDataSuccesResponse : IConsoleAppMessageData
    {
        public ConsoleAppDataSuccesResponse()
        {
            
        }

        public ConsoleAppDataSuccesResponse(bool success)
        {
            Success = success;
        }

        [JsonProperty("success")]
        public bool Success { get; set; }
    }
}
