/*
 * Hooks the plugin into the front host: at construction it adds three menu buttons, registers
 * process-wide exception handlers, prepares settings and the service container, and, when the
 * updater initialises, checks for updates and starts the newest instance plugin. Every disposable
 * it acquires goes into one list that both Dispose and the reboot path release. A five-second
 * timer polls a reboot flag set from the menu; when the flag is up it releases everything and
 * throws an exception marked "REBOOT!", which the two exception handlers leave unlogged. Any
 * failure during construction is logged and makes the plugin ask the host to shut it down.
 */
using Microsoft.Extensions.DependencyInjection;
using Data.Abstractions;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Get.Front.SamplePlugin.Abstractions;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.UI;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Properties;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System;

namespace Get.Front.SamplePlugin
{
    [PublicAPI]
    [Serializable]
    [PluginLicenseModuleId(36031418)]
    public class SamplePlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds the menu buttons, the updater, the instance handler and the poll timer; the
        /// instance handler and timer are added only when the steps before them succeed, so
        /// disposing the list releases whatever was actually created.
        /// </summary>
        private readonly List<IDisposable> _subscriptions;
        private readonly IUpdateService _updater;
        private readonly IPluginInstanceHandler _pluginInstanceHandler;
        private readonly IPluginLogger _logger;
        /// <summary>
        /// Set by the instance handler to the file version of the selected instance assembly; it is
        /// null until an instance has been chosen.
        /// </summary>
        public static Version InstancePluginVersion;
        public SamplePlugin()
        {
            try
            {
                // Registered before anything else so failures during start-up also reach the
                // handlers, which use _logger?. because the logger is only assigned further down.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
                _subscriptions = new(3)
                {
                    PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.MainPluginName}: {Resource.Restart}", SetIsNeedReboot),
                    PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.MainPluginName}: {Resource.CheckUpdates}", CheckUpdates),
                    PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.MainPluginName}: {Resource.UpdateSettings}", UpdateSettings),
                };
                // Settings are checked before the container picks the updater from them, and
                // before IikoHelper and the services read them.
                SettingsHelper.CheckAndOverrideSettings();
                DependencyInjectionHelper.Initialize();
                // Blocks until SetProps completes, so the services resolved below see its results;
                // a failure arrives wrapped in an AggregateException, which the general catch
                // handles.
                IikoHelper.SetProps().Wait();
                _logger = DependencyInjectionHelper.GetService<IPluginLogger>();
                _updater = DependencyInjectionHelper.GetService<IUpdateService>();
                _subscriptions.Add(_updater);
                // When TryInit reports false, neither the instance handler nor the timer is
                // created, so the plugin stays loaded with only its menu buttons and updater.
                if (_updater.TryInit().GetAwaiter().GetResult())
                {
                    _updater.CheckUpdates().GetAwaiter().GetResult();
                    _pluginInstanceHandler = DependencyInjectionHelper.GetService<IPluginInstanceHandler>();
                    _subscriptions.Add(_pluginInstanceHandler);
                    if (_pluginInstanceHandler.TryStartInstance())
                    {
                        // First tick after five seconds, then every five seconds; because the
                        // timer sits in the list, disposing the list also stops it.
                        _subscriptions.Add(new Timer(TimerEvent, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)));
                        PluginContext.Operations.AddNotificationMessage($"{SettingsHelper.MainPluginName} {Resource.Started}!", SettingsHelper.MainPluginName ?? "");
                    }
                }
            }
            catch (ReflectionTypeLoadException lex)
            {
                // A type-load failure carries its underlying causes in LoaderExceptions, so each
                // one is logged separately before the user sees the load error and the plugin
                // shuts down.
                PluginContext.Log.Error($"{lex}");
                foreach (var loaderException in lex.LoaderExceptions)
                    PluginContext.Log.Error($"{loaderException}");
                PluginContext.Operations.AddErrorMessage(Resource.DllLoadException, SettingsHelper.MainPluginName);
                PluginContext.Shutdown(null);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
                PluginContext.Shutdown(ex.Message);
            }
        }
        /// <summary>
        /// The three menu callbacks share one pattern: the tuple's first item is the view manager
        /// used for the success popup, and on failure the error is only logged and no popup
        /// appears.
        /// </summary>
        private void UpdateSettings((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                SettingsHelper.CheckAndOverrideSettings();
                tuple.Item1.ShowOkPopup(Resource.UpdateSettings, Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        private void CheckUpdates((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                _updater.CheckUpdates().Wait();
                tuple.Item1.ShowOkPopup(Resource.CheckUpdates, Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        private void SetIsNeedReboot((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                SettingsHelper.ChangeIsNeedRebootProp();
                tuple.Item1.ShowOkPopup(Resource.Restart, Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread each tick. Disposing the list also disposes this timer, and
        /// ChangeIsNeedRebootProp is called again before the throw; the "REBOOT!" text is what the
        /// two handlers below test for.
        /// </summary>
        private void TimerEvent(object state)
        {
            if (SettingsHelper.IsNeedReboot)
            {
                _subscriptions?.ForEach(x => x?.Dispose());
                SettingsHelper.ChangeIsNeedRebootProp();
                PluginContext.Log.Warn($"Is reboot");
                throw new InvalidOperationException("REBOOT!");
            }
        }
        /// <summary>
        /// Both handlers look for "REBOOT!" anywhere in the message, so the timer's exception and
        /// any other exception containing that text go unlogged.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            if (!e.Exception.Message.Contains("REBOOT!"))
                _logger?.Error($"Unobserver exception in task scheduler", e.Exception);
        }
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (!((Exception)e.ExceptionObject).Message.Contains("REBOOT!"))
                _logger?.Error($"Unhandled exception in app domain", (Exception)e.ExceptionObject);
        }
        /// <summary>
        /// The main-plugin update starts before the list is disposed because the list also holds
        /// _updater; the exception handlers are detached last.
        /// </summary>
        public void Dispose()
        {
            _logger?.Warn($"Dispose plugin" + (SettingsHelper.IsNeedUpdateMainPlugin ? " - main plugin update started." : "."));
            if (SettingsHelper.IsNeedUpdateMainPlugin)
                _updater.StartUpdateMainPlugin(false);
            _subscriptions?.ForEach(x => x?.Dispose());
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
        }
    }
}
