/*
 * IUpdateService that performs no updates. Initialization always succeeds, SDK support always
 * returns true, and starting an update only logs a warning. CheckUpdates still sends a license
 * request, using only SettingsHelper.CheckLicenseUrl, and then ignores the response.
 */
using Data;
using Data.Abstractions;
using Data.DTOs;
using Data.Extentions;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using System;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Services.Updaters
{
    internal class StubUpdateService : IUpdateService
    {
        /// <summary>
        /// Static and overwritten by each new instance.
        /// </summary>
        private static IPluginLogger _logger;

        public StubUpdateService(IPluginLogger logger)
        {
            _logger = logger;
        }

        public async Task<bool> TryInit()
        {
            // The short delay lets the method complete asynchronously, like the other
            // implementations, and it always reports success.
            await Task.Delay(10);
            return true;
        }

        public async Task CheckUpdates()
        {
            using (var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
            {
                // The license outcome is discarded: no shutdown, message or branching follows
                // here.
                await TryCheckLicense(externalServiceClient);

                _logger.Warn($"Unsupported method 'CheckUpdates' in '{nameof(StubUpdateService)}'");
            }
        }

        public void StartUpdateMainPlugin(bool restartAfterUpdate)
        {
            _logger.Warn($"Unsupported method 'StartUpdateMainPlugin' in '{nameof(StubUpdateService)}'");
        }

        public bool SupportCurrentSDK(Version instancePluginVersion)
        {
            _logger.Warn($"Unsupported method 'SupportCurrentSDK' in '{nameof(StubUpdateService)}'");
            // Returns true for any instance version, so no instance is rejected on SDK grounds.
            return true;
        }

        // проверка на наличие лицензии
        private async Task TryCheckLicense(IExternalServiceClient externalServiceClient)
        {
            // There is no fallback from rules here, because this service never loads them.
            var requestLicenseUrl = SettingsHelper.CheckLicenseUrl;

            var licenseRequest = new LicenseRequest()
                .AddRmsInfo(IikoHelper.CrmId, IikoHelper.IikoUid, IikoHelper.IikoVersion.ToString(), IikoHelper.CompanyName, IikoHelper.DealerName, IikoHelper.Hwid)
                .AddRestourantInfo(IikoHelper.RestaurantId, IikoHelper.RestaurantName, IikoHelper.DepartmentCode, IikoHelper.LegalName, IikoHelper.Currency, IikoHelper.IikoServerUrl)
                .AddGroupInfo(IikoHelper.GroupId, IikoHelper.GroupName, IikoHelper.GroupServiceMode)
                .AddTerminalInfo(IikoHelper.TerminalId, IikoHelper.TerminalName, IikoHelper.IsMainTerminal, IikoHelper.CultureName)
                .AddPluginInfo(SettingsHelper.MainPluginName, 36031418, IikoHelper.CurrentSdkVersion, SettingsHelper.MainPluginVersion.ToString(), null, SamplePlugin.InstancePluginVersion?.ToString())
                .AddAdditionalInfo(SettingsHelper.AdditionalInfo)
                .AddUsersAssotiations(SettingsHelper.UsersAssotiations);

            await externalServiceClient.TryCheckLicense(requestLicenseUrl, licenseRequest);
        }

        /// <summary>
        /// Owns no timers or subscriptions, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
            
        }
    }
}
