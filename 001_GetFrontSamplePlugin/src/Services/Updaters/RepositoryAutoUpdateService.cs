/*
 * Keeps the plugin up to date from a remote repository by working with update rules, a license
 * check and an external console updater. TryInit registers the cafe-session-closing subscription
 * and the two field timers in a shared disposal list, loads the rules, and downloads the updater
 * archive if the updater file is missing. Timer ticks reach the static UpdateTimerEvent, which
 * resolves the registered IUpdateService and either runs CheckUpdates or starts a pending update.
 * CheckUpdates reloads rules, checks the license, asks the console updater whether updates exist,
 * and records the pending updates in SettingsHelper flags and plugin menu buttons. Those flags are
 * read later by the timer ticks and the menu buttons.
 */
using Data;
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Extensions;
using Data.Helpers;
using System.IO;

namespace Get.Front.SamplePlugin.Services.Updaters
{
    /// <summary>
    /// Every timer, subscription and menu button it creates is added to _subscriptions, so Dispose
    /// releases all of them.
    /// </summary>
    internal class RepositoryAutoUpdateService : IUpdateService
    {
        /// <summary>
        /// Static so that the static timer callback UpdateTimerEvent can log. Each new instance
        /// overwrites it.
        /// </summary>
        private static IPluginLogger _logger;

        private readonly IConsoleAppHandler _consoleHandler;

        /// <summary>
        /// Holds every disposable this service creates. Dispose walks this list.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// System.Threading.Timer starts counting as soon as it is constructed, so this check fires
        /// after SettingsHelper.UpdatePeriodTime even before TryInit runs. Its state string picks
        /// the branch in UpdateTimerEvent.
        /// </summary>
        private readonly Timer _checkUpdateTimer = new Timer(UpdateTimerEvent, "CheckSettings", SettingsHelper.UpdatePeriodTime, SettingsHelper.UpdatePeriodTime);

        /// <summary>
        /// Created on the first cafe session closing, and only when
        /// SettingsHelper.UpdateWhenCafeSassionClosed allows it. Its non-null value keeps a second
        /// timer from being created.
        /// </summary>
        private Timer _cafeSessionCloseUpdateTimer = null;
        /// <summary>
        /// Ticks every minute so that UpdateTimerEvent can compare the clock with
        /// SettingsHelper.UpdateInTime at minute precision.
        /// </summary>
        private Timer _inTimeUpdateTimer = new Timer(UpdateTimerEvent, "InTime", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

        private IDisposable _updateInstancePluginButton = null;
        private IDisposable _updateMainPluginButton = null;

        /// <summary>
        /// Last rules loaded without error. A later fetch that returns null leaves this value
        /// unchanged.
        /// </summary>
        private UpdateRulesInfo _rulesInfo = null;
        /// <summary>
        /// Filled in from the file version of the updater on disk, or from the rules when the
        /// updater still has to be downloaded. It is sent in the license and check-update requests.
        /// </summary>
        private Version _updaterVersion = null;

        public RepositoryAutoUpdateService(IPluginLogger logger, IConsoleAppHandler consoleHandler)
        {
            _logger = logger;
            _consoleHandler = consoleHandler;
        }

        public async Task<bool> TryInit()
        {
            // Subscriptions are added before any check, so Dispose releases them even when TryInit
            // returns false.
            _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));
            _subscriptions.Add(_checkUpdateTimer);
            _subscriptions.Add(_inTimeUpdateTimer);

            using (var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
            {
                if (!await TryCheckConditions(externalServiceClient))
                    return false;

                // The updater is downloaded only when its file is missing. If it is present,
                // TryCheckConditions has already read its version.
                if (!File.Exists(SettingsHelper.UpdaterFileFullName))
                {
                    // Example: main plugin 2.3 with preview not allowed. An entry with min 1.0 and
                    // max 2.0 fails, a preview entry fails, and an entry with min 2.0 and no max
                    // passes.
                    var updatersVersion = _rulesInfo.Updater
                        .Where(x => 
                            !x.Value.Depricated 
                            && x.Value.MinMainPluginVersion <= SettingsHelper.MainPluginVersion
                            && (x.Value.MaxMainPluginVersion == null || SettingsHelper.MainPluginVersion <= x.Value.MaxMainPluginVersion)
                            && (!x.Value.IsPreview || SettingsHelper.AllowPreview));

                    // Version is a reference type, so Max over an empty filtered set returns null
                    // instead of throwing. The next check relies on that.
                    _updaterVersion = updatersVersion.Max(x => x.Key);

                    if (_updaterVersion == null)
                    {
                        _logger.Error("Could not find current version of Updater");
                        return false;
                    }
                    // The result of the download becomes the result of TryInit.
                    return await externalServiceClient.TryGetZipFile(SettingsHelper.UpdaterPathUrl, $"Updater_{_updaterVersion.TransformVersion()}.zip", SettingsHelper.LocalPath, SettingsHelper.LocalPath);
                }
            }

            return true;
        }

        // проверка состояний переменнных
        private async Task<bool> TryCheckConditions(IExternalServiceClient externalServiceClient)
        {
            // The rules must load before anything else here, because the updater selection, the
            // license URL fallback and SupportCurrentSDK all read _rulesInfo.
            var rulesInfo = await externalServiceClient.GetJson<UpdateRulesInfo>(SettingsHelper.RulesUrl, SettingsHelper.LocalPath + "/rules.json");

            if (rulesInfo != null)
                _rulesInfo = rulesInfo;

            // Fails only when no rules have ever been loaded.
            if (_rulesInfo == null)
            {
                return false;
            }

            if (File.Exists(SettingsHelper.UpdaterFileFullName))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(SettingsHelper.UpdaterFileFullName);
                _updaterVersion = Version.Parse(versionInfo.FileVersion);
            }

            // IikoHelper.SetProps is awaited before returning true.
            await IikoHelper.SetProps();

            return true;
        }

        // проверка на наличие лицензии
        private async Task<LicenseType> TryCheckLicense(IExternalServiceClient externalServiceClient)
        {
            // A non-blank SettingsHelper.CheckLicenseUrl takes precedence over the license URL
            // from the rules.
            var requestLicenseUrl = !string.IsNullOrWhiteSpace(SettingsHelper.CheckLicenseUrl) ? SettingsHelper.CheckLicenseUrl : _rulesInfo.LicenseServiceUrl;

            var licenseRequest = new LicenseRequest()
                .AddRmsInfo(IikoHelper.CrmId, IikoHelper.IikoUid, IikoHelper.IikoVersion.ToString(), IikoHelper.CompanyName, IikoHelper.DealerName, IikoHelper.Hwid)
                .AddRestourantInfo(IikoHelper.RestaurantId, IikoHelper.RestaurantName, IikoHelper.DepartmentCode, IikoHelper.LegalName, IikoHelper.Currency, IikoHelper.IikoServerUrl)
                .AddGroupInfo(IikoHelper.GroupId, IikoHelper.GroupName, IikoHelper.GroupServiceMode)
                .AddTerminalInfo(IikoHelper.TerminalId, IikoHelper.TerminalName, IikoHelper.IsMainTerminal, IikoHelper.CultureName)
                .AddPluginInfo(SettingsHelper.MainPluginName, 36031418, IikoHelper.CurrentSdkVersion, SettingsHelper.MainPluginVersion.ToString(), _updaterVersion?.ToString(), SamplePlugin.InstancePluginVersion?.ToString())
                .AddAdditionalInfo(SettingsHelper.AdditionalInfo)
                .AddUsersAssotiations(SettingsHelper.UsersAssotiations);

            (var code, var response) = await externalServiceClient.TryCheckLicense(requestLicenseUrl, licenseRequest);

            // Forbidden shuts the plugin down. Accepted passes on the license type from the
            // server. Any other status code, including OK, is logged and treated as
            // LicenseType.All, so update checks go on.
            switch (code)
            {
                case HttpStatusCode.Forbidden:
                    PluginContext.Operations.AddErrorMessage(Resource.UnlicensedError, SettingsHelper.MainPluginName);
                    PluginContext.Shutdown("Unlicensed");

                    return LicenseType.Forbidden;

                case HttpStatusCode.Accepted:
                    return response.Data.Type;

                default:
                    _logger.Warn($"Code is '{code}'");
                    return LicenseType.All;
            }
        }

        /// <summary>
        /// Reacts only to the first closing while it is enabled. Later closings return early
        /// because the timer already exists.
        /// </summary>
        private void CafeSessionClosing((IReceiptPrinter, IViewManager) tuple)
        {
            if (!SettingsHelper.UpdateWhenCafeSassionClosed || _cafeSessionCloseUpdateTimer != null)
                return;

            // The timer first fires after 30 seconds and then every 30 seconds. It stays alive
            // until Dispose.
            _subscriptions.Add(_cafeSessionCloseUpdateTimer = new Timer(UpdateTimerEvent, "CafeSessionClosed", TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)));
        }

        public async Task CheckUpdates()
        {
            try
            {
                _logger.Info("CheckAndUpdate");

                using (var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
                {
                    // Both checks run before the combined test. The license request is sent even
                    // when the rules could not be loaded.
                    var conditionsChecekd = await TryCheckConditions(externalServiceClient);
                    var licenseType = await TryCheckLicense(externalServiceClient);

                    if (!conditionsChecekd || licenseType.Equals(LicenseType.Forbidden))
                    {
                        _logger.Info($"Cannot CheckAndUpdate - cannot get rules or unlicensed");
                        return;
                    }

                    // Forbidden has already returned above. All and OnlyAutoRepo ask the console
                    // updater about updates. None and OnlyServer only log a warning.
                    switch (licenseType)
                    {
                        case LicenseType.All:
                        case LicenseType.OnlyAutoRepo:
                            var request = new ConsoleAppDataCheckUpdateRequest()
                            {
                                Culture = IikoHelper.Culture,
                                AllowPreview = SettingsHelper.AllowPreview,
                                CurrentSdkVersion = IikoHelper.CurrentSdkVersion,
                                IikoFrontVersion = IikoHelper.IikoVersion,
                                InstancePluginVersion = SamplePlugin.InstancePluginVersion,
                                LocalPath = SettingsHelper.LocalPath,
                                MainPluginVersion = SettingsHelper.MainPluginVersion,
                                UpdaterPathUrl = SettingsHelper.UpdaterPathUrl,
                                UpdaterPluginVersion = _updaterVersion,
                                PluginName = SettingsHelper.MainPluginName,
                                PluginPathUrl = SettingsHelper.PluginPathUrl,
                                SupportedSdkVersions = IikoHelper.SupportedSdkVersion.ToList(),
                                TerminalId = SettingsHelper.UseTerminalId ? SettingsHelper.TerminalId : null,
                                Tag = new List<string>(),
                                UseTerminalId = SettingsHelper.UseTerminalId
                            };

                            // A null result returns without logging anything. A result with
                            // Success false is logged and then ignored.
                            var result = _consoleHandler.LaunchConsoleAppUpdater<ConsoleAppDataCheckUpdateResponse>(ConsoleAppMethod.CheckUpdates, request);

                            if (result == null)
                                return;

                            _logger.Info($"CheckAndUpdate result '{result.Success}'");

                            if (result.Success)
                            {
                                ProcessCheckUpdatesSuccesResult(result);
                            }

                            break;

                        case LicenseType.None:
                        case LicenseType.OnlyServer:
                            _logger.Warn($"Updates unsupported, license type is '{licenseType}'");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// A pending main plugin update takes precedence, and a pending instance update is handled
        /// only when there is no main plugin update. The flags stored in SettingsHelper let the
        /// timer ticks act on the update later.
        /// </summary>
        private void ProcessCheckUpdatesSuccesResult(ConsoleAppDataCheckUpdateResponse result)
        {
            if (result.IsNeedUpdateUpdater)
            {
                // The updater archive is extracted after a fixed five-second wait on the calling
                // thread.
                Thread.Sleep(5000);
                ZipFileHalper.ExtractToDirectory(SettingsHelper.LocalPath, new List<string>(1) { "Updater" }, SettingsHelper.LocalPath, true);
            }

            if (result.IsNeedUpdateMainPlugin)
            {
                // The button is added only once. Repeated checks that report the same update do
                // not add more buttons.
                if (_updateMainPluginButton == null)
                {
                    SettingsHelper.IsNeedUpdateMainPlugin = result.IsNeedUpdateMainPlugin;
                    _updateMainPluginButton = PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.MainPluginName}: {Resource.ForceUpdate}", UpdateMainPlugin);
                    _subscriptions.Add(_updateMainPluginButton);
                }
            }
            else if (result.IsNeedUpdateInstance)
            {
                SettingsHelper.IsNeedUpdateInstance = result.IsNeedUpdateInstance;

                // With forced updates, the reboot property changes at once. Otherwise the user
                // triggers it through the menu button.
                if (SettingsHelper.IsNeedForceUpdate)
                    SettingsHelper.ChangeIsNeedRebootProp();
                else if (_updateInstancePluginButton == null)
                {
                    _updateInstancePluginButton = PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.MainPluginName}: {Resource.ForceUpdate}", UpdateInstancePlugin);
                    _subscriptions.Add(_updateInstancePluginButton);
                }
            }
        }

        private void UpdateMainPlugin((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                // The flag is cleared before the update starts, so a timer tick during the update
                // does not start it a second time.
                SettingsHelper.IsNeedUpdateMainPlugin = false;
                StartUpdateMainPlugin(true);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        private void UpdateInstancePlugin((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                // Only the reboot property changes here. The popup then tells the user to restart.
                SettingsHelper.ChangeIsNeedRebootProp();
                tuple.Item1.ShowOkPopup(Resource.Restart, Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        // вызов обновления 
        public void StartUpdateMainPlugin(bool restartAfterUpdate)
        {
            try
            {
                _logger.Info("SartUpdateMainPlugin");
                var request = new ConsoleAppDataUpdateMainRequest()
                {
                    Culture = IikoHelper.Culture,
                    FrontProcessId = IikoHelper.FrontProcessId,
                    LocalPath = SettingsHelper.LocalPath,
                    PluginName = SettingsHelper.MainPluginName,
                    RestartAfterUpdate = restartAfterUpdate
                };

                // Passes the front process id, which the console updater receives along with the
                // restart choice.
                var result = _consoleHandler.LaunchConsoleAppUpdater<ConsoleAppDataSuccesResponse>(ConsoleAppMethod.UpdateMainPlugin, request);
                if (result == null)
                    return;

                // The flag is cleared for any non-null result, even when Success is false.
                SettingsHelper.IsNeedUpdateMainPlugin = false;

                _logger.Info($"StartUpdateMainPlugin result '{result.Success}'");
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Static because field initializers cannot refer to instance methods. It resolves the
        /// current IUpdateService from the container on each tick. Being async void, it catches
        /// every exception itself.
        /// </summary>
        private static async void UpdateTimerEvent(object state)
        {
            try
            {
                if (state is string stateString)
                {
                    var updater = DependencyInjectionHelper.GetService<IUpdateService>();
                    var isNeedStartUpdate = false;
                    switch (stateString)
                    {
                        case "CheckSettings":
                            await updater.CheckUpdates();
                            break;

                        case "CafeSessionClosed":
                            isNeedStartUpdate = PluginContext.Operations.IsAllCafeSessionsClosed();
                            break;

                        case "InTime":
                            if (!SettingsHelper.UpdateInTime.HasValue)
                                break;

                            var dateTimeNow = DateTime.Now;
                            var dateTimeFromSettings = SettingsHelper.UpdateInTime.Value;

                            // Example: with UpdateInTime set to 03:30, a tick at 03:30:40 matches,
                            // and the next tick at 03:31:40 does not.
                            isNeedStartUpdate = dateTimeNow.Hour == dateTimeFromSettings.Hour && dateTimeNow.Minute == dateTimeFromSettings.Minute;
                            break;
                    }

                    // Only the "CafeSessionClosed" and "InTime" branches can set this flag.
                    // "CheckSettings" never starts an update directly.
                    if (isNeedStartUpdate)
                    {
                        if (SettingsHelper.IsNeedUpdateMainPlugin)
                            updater.StartUpdateMainPlugin(true);
                        else if (SettingsHelper.IsNeedUpdateInstance)
                            SettingsHelper.ChangeIsNeedRebootProp();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        public bool SupportCurrentSDK(Version instancePluginVersion)
        {
            // Supported only if the rules list this instance version and the rule's lowercased
            // SdkVersion equals CurrentSdkVersion exactly. A missing rule or a null rule ends up
            // as false.
            if (_rulesInfo.Instance.TryGetValue(instancePluginVersion, out InstancePluginRuleInfo rule)
                && rule?.SdkVersion.ToLower().Equals(IikoHelper.CurrentSdkVersion) == true)
                return true;

            _logger.Warn($"[{instancePluginVersion}] unsupport current version SDK '{IikoHelper.CurrentSdkVersion}'");
            return false;
        }

        public void Dispose()
        {
            // Releases the timers, the notification subscription and the menu buttons together.
            _subscriptions?.ForEach(s => s?.Dispose());
        }
    }
}
