/*
 * Builds one service container for the plugin and hands out services from it through static
 * methods. Initialize registers the logging, plugin instance, console app and repository client
 * services and picks the update service implementation from SettingsHelper.UpdaterType, so the
 * settings must be final before it runs; calling it again replaces the container. Both getters
 * throw until Initialize has run.
 */
using Data;
using Data.Abstractions;
using Data.ExternalServiceClients;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Services;
using Get.Front.SamplePlugin.Services.Updaters;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Get.Front.SamplePlugin.Helpers
{
    public static class DependencyInjectionHelper
    {
        private static IServiceProvider _serviceProvider;

        public static void Initialize()
        {
            var services = new ServiceCollection();
            
            services.AddSingleton<IPluginLogger, IikoSdkPluginLoggingService>();
            // A separate registration, so the logger resolved as ILoggerService is a different
            // singleton instance from the one resolved as IPluginLogger.
            services.AddSingleton<ILoggerService, IikoSdkPluginLoggingService>();
            services.AddSingleton<IPluginInstanceHandler, MefPluginInstanceHandler>();
            services.AddSingleton<IConsoleAppHandler, ConsoleAppHandler>();
            services.AddScoped<IExternalServiceClient, RepositoryExternalServiceClient>();

            // A value outside these three cases registers no update service, and GetService then
            // returns null for IUpdateService.
            switch (SettingsHelper.UpdaterType)
            {
                case Data.Enums.UpdaterType.None:
                    services.AddSingleton<IUpdateService, StubUpdateService>();
                    break;
                case Data.Enums.UpdaterType.AutoRepo:
                    services.AddSingleton<IUpdateService, RepositoryAutoUpdateService>();
                    break;
                case Data.Enums.UpdaterType.Server:
                    services.AddSingleton<IUpdateService, ServerUpdateService>();
                    break;
            }

            _serviceProvider = services.BuildServiceProvider();
        }

        public static T GetService<T>()
        {
            if (_serviceProvider is null)
                throw new InvalidOperationException($"DI container has not been initialized. Call {nameof(DependencyInjectionHelper)}.{nameof(Initialize)} before using it.");
            return _serviceProvider.GetService<T>();
        }

        public static T GetScopedService<T>()
        {
            if (_serviceProvider is null)
                throw new InvalidOperationException($"DI container has not been initialized. Call {nameof(DependencyInjectionHelper)}.{nameof(Initialize)} before using it.");

            // Each call opens a new scope, so scoped services such as IExternalServiceClient come
            // back as a new instance on every call.
            var serviceScoped = _serviceProvider.CreateScope();
            return serviceScoped.ServiceProvider.GetService<T>();
        }
    }
}
