// Stand-in for the front host's plug-in SDK (not the real one): the host-side entry points that
// the plug-in calls. Whatever hosts the plug-in sets these services before creating it.
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IReceiptPrinter
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source);
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        ITerminal GetHostTerminal();
        IHostTerminalSettings GetHostTerminalSettings();
        bool IsAllCafeSessionsClosed();
    }

    public interface IIntegrationService
    {
        IReadOnlyList<string> GetSupportedApiVersions(bool includeCurrent);
        string GetDataStorageDirectoryPath();
        string GetApplicationVersion();
    }

    public interface INotificationService
    {
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        /// <summary>
        /// Set by the host; receives the reason of a plug-in's own shutdown request.
        /// </summary>
        public static Action<string> ShutdownHandler { get; set; }

        public static void Shutdown(string reason) => ShutdownHandler?.Invoke(reason);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class ObservableExtensions
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) => source.Subscribe(new ActionObserver<T>(onNext));

        private sealed class ActionObserver<T> : IObserver<T>
        {
            private readonly Action<T> _onNext;
            public ActionObserver(Action<T> onNext) => _onNext = onNext;
            public void OnNext(T value) => _onNext(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PublicAPIAttribute : Attribute
    {
    }
}
