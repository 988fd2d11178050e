/*
 * Runs the external updater executable once per request and returns its typed reply. The request
 * is wrapped with its method, serialized to JSON and passed as one quoted --data argument. The
 * updater's standard output is then read line by line, with every line logged by its tag and some
 * shown to the user, until a response line for the same method is found or the output ends.
 */
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Get.Front.SamplePlugin.Abstractions;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Get.Front.SamplePlugin.Helpers;

namespace Get.Front.SamplePlugin.Services
{
    internal class ConsoleAppHandler : IConsoleAppHandler
    {
        private readonly IPluginLogger _logger;
        public ConsoleAppHandler(IPluginLogger logger) => _logger = logger;

        /// <summary>
        /// Returns default when output ends without a matching response or when the matching
        /// response carries no data; the first match ends reading, and there is no wait for the
        /// process to exit before it is disposed.
        /// </summary>
        public V LaunchConsoleAppUpdater<V>(ConsoleAppMethod method, IConsoleAppMessageData obj) where V : IConsoleAppMessageData
        {
            var request = new ConsoleAppMessageInfo(ConsoleAppMessageType.Request, method, obj);

            var procStartInfo = new ProcessStartInfo
            {
                FileName = SettingsHelper.UpdaterFileFullName,
                RedirectStandardOutput = true,
                Arguments = $"--data {QuoteArgument(JsonConvert.SerializeObject(request))}",
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using (Process process = Process.Start(procStartInfo))
            {
                using (System.IO.StreamReader reader = process.StandardOutput)
                {
                    // EndOfStream blocks until the child writes more output or closes its stream.
                    while (!reader.EndOfStream)
                    {
                        var result = reader.ReadLine();
                        if (result == null)
                        {
                            _logger.Warn($"Line is null");
                            continue;
                        }

                        LoggingConsoleMessage(result);

                        // A line counts as the reply only if it contains both the method name and
                        // the Response type, each wrapped in double quotes; every other line is
                        // just logged.
                        if (result.Contains($"\"{method}\"") && result.Contains($"\"{ConsoleAppMessageType.Response}\""))
                        {
                            var resultInfo = JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(result);
                            if (resultInfo?.Data == null) break;
                            return resultInfo.Data.Deserialize<V>();
                        }
                    }

                    _logger.Warn($"Process has exited");
                    return default;
                }
            }
        }

        /// <summary>
        /// Escapes for the Windows command-line parsing rules: backslashes before a quote are
        /// doubled and the quote gets its own backslash, and trailing backslashes are doubled
        /// because the closing quote follows them. For example a\"b becomes "a\\\"b" and c:\dir\
        /// becomes "c:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Tags are found anywhere in the line, checked in the order shown, and removed together
        /// with their trailing space; lines with the _MESSAGE tags are also decoded and shown to
        /// the user as a notification, warning or error, while untagged lines are logged as info.
        /// </summary>
        private void LoggingConsoleMessage(string message)
        {
            if (message.Contains("[INFO]"))
                _logger.Info(message.Replace("[INFO] ", ""));
            else if (message.Contains("[WARN]"))
                _logger.Warn(message.Replace("[WARN] ", ""));
            else if (message.Contains("[ERROR]"))
                _logger.Error(message.Replace("[ERROR] ", ""));
            else if (message.Contains("[INFO_MESSAGE]"))
            {
                message = GetDecodedString(message.Replace("[INFO_MESSAGE] ", ""));
                _logger.Info(message);
                PluginContext.Operations.AddNotificationMessage(message, SettingsHelper.MainPluginName);
            }
            else if (message.Contains("[WARN_MESSAGE]"))
            {
                message = GetDecodedString(message.Replace("[WARN_MESSAGE] ", ""));
                _logger.Warn(message);
                PluginContext.Operations.AddWarningMessage(message, SettingsHelper.MainPluginName);
            }
            else if (message.Contains("[ERROR_MESSAGE]"))
            {
                message = GetDecodedString(message.Replace("[ERROR_MESSAGE] ", ""));
                _logger.Error(message);
                PluginContext.Operations.AddErrorMessage(message, SettingsHelper.MainPluginName);
            }
            else _logger.Info(message);
        }
        /// <summary>
        /// Encodes the text with code page 1251 and reads the same bytes back as CP866, so each
        /// byte is reinterpreted rather than each character converted.
        /// </summary>
        private string GetDecodedString(string text)
        {
            var bytes = Encoding.GetEncoding(1251).GetBytes(text);
            return Encoding.GetEncoding("CP866").GetString(bytes);
        }
    }
}
