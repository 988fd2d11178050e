// Stand-in for the Updater console program (not the real one). It speaks ConsoleAppHandler's
// protocol: reads `--data <ConsoleAppMessageInfo json>`, writes tagged log lines and ends with one
// Response line; it does the update work of the request with the Data library.
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.ExternalServiceClients;
using Data.Extentions;
using Data.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Updater
{
    public class Program : ILoggerService
    {
        private static readonly Program Logger = new Program();

        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var request = JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(args[Array.IndexOf(args, "--data") + 1]);
            Logger.Info($"Updater {typeof(Program).Assembly.GetName().Version}: {request.Method}");
            IConsoleAppMessageData response;
            try
            {
                response = request.Data switch
                {
                    ConsoleAppDataCheckUpdateRequest checkUpdate => CheckUpdates(checkUpdate).GetAwaiter().GetResult(),
                    ConsoleAppDataUpdateMainRequest updateMain => UpdateMainPlugin(updateMain),
                    _ => throw new NotSupportedException($"Unsupported method '{request.Method}'"),
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Message("ERROR_MESSAGE", $"Обновление не выполнено: {e.Message}");
                response = new ConsoleAppDataSuccesResponse(false);
            }
            Console.WriteLine(JsonConvert.SerializeObject(new ConsoleAppMessageInfo(ConsoleAppMessageType.Response, request.Method, response)));
            return 0;
        }

        /// <summary>
        /// Downloads the newest applicable main plug-in, Updater and instance into LocalPath: the
        /// Updater zip is left for the plug-in to extract, the instance is unpacked into an
        /// "Instance_" folder and the main plug-in zip is kept for UpdateMainPlugin.
        /// </summary>
        private static async Task<IConsoleAppMessageData> CheckUpdates(ConsoleAppDataCheckUpdateRequest request)
        {
            using (var client = new RepositoryExternalServiceClient(Logger))
            {
                var rules = await client.GetJson<UpdateRulesInfo>($"{request.PluginPathUrl}/rules.json");
                if (rules == null)
                    throw new InvalidOperationException("Cannot read rules.json");

                var main = Newest(rules.Main, request.MainPluginVersion, request.AllowPreview, x => true);
                var updater = Newest(rules.Updater, request.UpdaterPluginVersion, request.AllowPreview,
                    x => InBounds(request.MainPluginVersion, x.MinMainPluginVersion, x.MaxMainPluginVersion));
                var instance = Newest(rules.Instance, request.InstancePluginVersion, request.AllowPreview,
                    x => InBounds(request.MainPluginVersion, x.MinMainPluginVersion, x.MaxMainPluginVersion) && string.Equals(x.SdkVersion, request.CurrentSdkVersion, StringComparison.OrdinalIgnoreCase));
                Logger.Info($"Newest versions: main '{main}', updater '{updater}', instance '{instance}'");

                var response = new ConsoleAppDataCheckUpdateResponse { Success = true };
                if (updater != null)
                    response.IsNeedUpdateUpdater = await client.TryGetZipFile(request.UpdaterPathUrl, $"Updater_{updater.TransformVersion()}.zip", request.LocalPath);
                if (instance != null)
                {
                    var folder = $"Instance_{instance.TransformVersion()}";
                    response.IsNeedUpdateInstance = await client.TryGetZipFile(request.PluginPathUrl, $"{folder}.zip", request.LocalPath, Path.Combine(request.LocalPath, folder));
                    if (response.IsNeedUpdateInstance)
                        Message("INFO_MESSAGE", $"Загружен экземпляр {instance}");
                }
                if (main != null)
                {
                    response.IsNeedUpdateMainPlugin = await client.TryGetZipFile(request.PluginPathUrl, $"{request.PluginName}_{main.TransformVersion()}.zip", request.LocalPath);
                    if (response.IsNeedUpdateMainPlugin)
                        Message("INFO_MESSAGE", $"Загружена версия {main} плагина {request.PluginName}");
                }
                return response;
            }
        }

        private static IConsoleAppMessageData UpdateMainPlugin(ConsoleAppDataUpdateMainRequest request)
        {
            ZipFileHalper.ExtractToDirectory(request.LocalPath, new List<string> { $"{request.PluginName}_" }, request.LocalPath, true);
            Message("INFO_MESSAGE", $"Плагин {request.PluginName} обновлён");
            return new ConsoleAppDataSuccesResponse(true);
        }

        private static Version Newest<T>(Dictionary<Version, T> rules, Version installed, bool allowPreview, Func<T, bool> applies) where T : RuleInfo =>
            rules?.Where(x => x.Key > (installed ?? new Version()) && !x.Value.Depricated && (!x.Value.IsPreview || allowPreview) && applies(x.Value))
                .Select(x => x.Key)
                .Max();

        private static bool InBounds(Version version, Version min, Version max) =>
            (min == null || min <= version) && (max == null || version <= max);

        /// <summary>
        /// The plug-in reads *_MESSAGE text back from code page 1251 into CP866, so it is written
        /// the other way round.
        /// </summary>
        private static void Message(string tag, string text) =>
            Console.WriteLine($"[{tag}] {Encoding.GetEncoding(1251).GetString(Encoding.GetEncoding(866).GetBytes(text))}");

        public void Info(string message) => Console.WriteLine($"[INFO] {message}");
        public void Warn(string message) => Console.WriteLine($"[WARN] {message}");
        public void Error(string message) => Console.WriteLine($"[ERROR] {message}");
        public void Error(Exception exception) => Error($"{exception}");
        public void Error(string message, Exception exception) => Error($"{message}: {exception}");
    }
}
