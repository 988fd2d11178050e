/*
 * Holds plugin-wide settings as static properties with built-in defaults and lets a settings.json
 * file override them. CheckAndOverrideSettings reads the file into the Settings DTO and copies
 * each field that is present and valid, keeping the current value otherwise.
 * DependencyInjectionHelper.Initialize picks its update service from UpdaterType, so the override
 * has to run before it. Several defaults are derived from other defaults when the type initializes
 * and are not recomputed when those are overridden.
 */
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.Services;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Data.Enums;

namespace Get.Front.SamplePlugin.Helpers
{
    public static class SettingsHelper
    {
        public const int LicenseId = 36031418;
        private const string SettingsFileName = "settings.json";

        public static string CheckLicenseUrl { get; private set; }
        public static string MainPluginName { get; private set; } = "SamplePlugin";
        public static string LocalPath { get; private set; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static Version MainPluginVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version;
        public static string PluginPathUrl { get; private set; } = "https://repo.updates.example/Plugins/iiko/SamplePlugin";
        /// <summary>
        /// Built from the default PluginPathUrl at type initialization; overriding PluginPathUrl
        /// leaves it unchanged.
        /// </summary>
        public static string RulesUrl { get; private set; } = $"{PluginPathUrl}/rules.json";
        public static string UpdaterPathUrl { get; private set; } = $"https://repo.updates.example/Plugins/Updater";
        public static string PartnersUrl { get; private set; } = "https://partners.iiko.ru/service.html";
        /// <summary>
        /// Built from the default LocalPath; only the updaterFullName key changes it, not an
        /// overridden LocalPath.
        /// </summary>
        public static string UpdaterFileFullName { get; private set; } = $"{LocalPath}/Updater.exe";
        /// <summary>
        /// Read from the plugin context at type initialization, so the context must be available
        /// when this class is first used.
        /// </summary>
        public static Guid TerminalId { get; } = PluginContext.Operations.GetHostTerminal().Id;
        public static bool UseTerminalId { get; private set; } = false;
        public static List<string> Tag { get; private set; } = new List<string>();
        
        //config properties
        public static TimeSpan UpdatePeriodTime { get; private set; } = TimeSpan.FromHours(1);
        public static bool AllowPreview { get; private set; } 
        public static bool IsNeedReboot { get; private set; }
        public static bool IsNeedUpdateMainPlugin { get; set; }
        public static bool IsNeedUpdateInstance { get; set; }
        public static bool IsNeedForceUpdate { get; private set; }
        public static bool UpdateWhenCafeSassionClosed { get; private set; }
        public static DateTime? UpdateInTime { get; private set; }
        public static List<Guid> UsersAssotiations { get; set; }
        public static Dictionary<string, object> AdditionalInfo { get; private set; }
        public static UpdaterType UpdaterType { get; private set; } = UpdaterType.AutoRepo;

        public static void CheckAndOverrideSettings()
        {
            // On the first call the file is looked up next to the assembly; an overridden
            // LocalPath only affects later calls.
            if (!File.Exists($"{LocalPath}/{SettingsFileName}"))
                return;

            // An empty file or a JSON null yields null and leaves every default in place;
            // malformed JSON throws to the caller.
            var fileSetting = JsonConvert.DeserializeObject<Settings>(File.ReadAllText($"{LocalPath}/{SettingsFileName}"));
            if (fileSetting is null)
                return;

            // Keeps the current type when the text is blank or does not parse; the parse is
            // case-sensitive, so "autorepo" is ignored.
            UpdaterType = string.IsNullOrWhiteSpace(fileSetting.UpdaterType) || !Enum.TryParse(fileSetting.UpdaterType, out UpdaterType updaterType) ? UpdaterType : updaterType;

            MainPluginName = !string.IsNullOrWhiteSpace(fileSetting.MainPluginName) ? fileSetting.MainPluginName : MainPluginName;
            LocalPath = !string.IsNullOrWhiteSpace(fileSetting.LocalPath) ? fileSetting.LocalPath : LocalPath;
            UseTerminalId = fileSetting.UseTerminalId.HasValue ? fileSetting.UseTerminalId.Value : UseTerminalId;
            Tag = fileSetting.Tag != null && fileSetting.Tag.Any() ? fileSetting.Tag : Tag;

            RulesUrl = !string.IsNullOrWhiteSpace(fileSetting.RulesUrl) ? fileSetting.RulesUrl : RulesUrl;
            PluginPathUrl = !string.IsNullOrWhiteSpace(fileSetting.PluginPathUrl) ? fileSetting.PluginPathUrl : PluginPathUrl;
            UpdaterFileFullName = !string.IsNullOrWhiteSpace(fileSetting.UpdaterFullName) ? fileSetting.UpdaterFullName : UpdaterFileFullName;
            UpdaterPathUrl = !string.IsNullOrWhiteSpace(fileSetting.UpdaterPathUrl) ? fileSetting.UpdaterPathUrl : UpdaterPathUrl;
            // Parsed with TimeSpan.TryParse, e.g. "00:30:00" gives thirty minutes; unparsable text
            // keeps the previous period.
            UpdatePeriodTime = !string.IsNullOrWhiteSpace(fileSetting.UpdatePeriodTime) ? TimeSpan.TryParse(fileSetting.UpdatePeriodTime, out TimeSpan updatePeriodTimeSpan) ? updatePeriodTimeSpan : UpdatePeriodTime : UpdatePeriodTime;
            AllowPreview = fileSetting.AllowPreview.HasValue ? fileSetting.AllowPreview.Value : AllowPreview;
            IsNeedForceUpdate = fileSetting.IsNeedForceUpdate.HasValue ? fileSetting.IsNeedForceUpdate.Value : IsNeedForceUpdate;
            UpdateWhenCafeSassionClosed = fileSetting.UpdateWhenCafeSassionClosed.HasValue ? fileSetting.UpdateWhenCafeSassionClosed.Value : UpdateWhenCafeSassionClosed;
            // Parsed with the current culture's date format; unparsable text keeps the previous
            // value.
            UpdateInTime = !string.IsNullOrWhiteSpace(fileSetting.UpdateInTime) ? DateTime.TryParse(fileSetting.UpdateInTime, out DateTime updateInTime) ? updateInTime : UpdateInTime : UpdateInTime;
            CheckLicenseUrl = !string.IsNullOrWhiteSpace(fileSetting.CheckLicenseUrl) ? fileSetting.CheckLicenseUrl : CheckLicenseUrl;
            // Unlike most fields, a missing or empty dictionary resets this to null instead of
            // keeping the previous value; the users list below works the same way.
            AdditionalInfo = fileSetting.AdditionalInfo != null && fileSetting.AdditionalInfo.Any() ? fileSetting.AdditionalInfo : null;
            PartnersUrl = !string.IsNullOrWhiteSpace(fileSetting.PartnersUrl) ? fileSetting.PartnersUrl : PartnersUrl;

            UsersAssotiations = fileSetting.UsersAssotiations != null && fileSetting.UsersAssotiations.Any() ? fileSetting.UsersAssotiations : null;

        }

        /// <summary>
        /// Flips the flag on each call, so two calls restore the original value.
        /// </summary>
        public static void ChangeIsNeedRebootProp()
        {
            IsNeedReboot = !IsNeedReboot;
        }
    }
}
