// Stand-in for the front host (not the real one): the services a front hands to its plug-in
// through PluginContext, and the front folder whose files the plug-in reads.
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace FrontHost
{
    public class Front : IOperationService, IIntegrationService, INotificationService, ILog, IViewManager, IReceiptPrinter, IObservable<(IReceiptPrinter, IViewManager)>
    {
        private readonly FrontInfo _info;
        private readonly string _pluginName;
        private readonly List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> _buttons = new();
        private readonly List<IObserver<(IReceiptPrinter, IViewManager)>> _cafeSessionClosingObservers = new();
        private bool _allCafeSessionsClosed;

        public Front(FrontInfo info, string frontFolder, string pluginName)
        {
            _info = info;
            _pluginName = pluginName;
            CashServerPath = Path.Combine(frontFolder, "CashServer");
            Directory.CreateDirectory(Path.Combine(CashServerPath, "Logs"));
            PluginLogPath = Path.Combine(CashServerPath, "Logs", $"plugin-{pluginName}.log");
        }

        public string CashServerPath { get; }
        public string PluginLogPath { get; }
        public bool IsShutdownRequested { get; private set; }
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing => this;

        /// <summary>
        /// Writes what a front leaves for its plug-ins: config.xml with the server URL, the
        /// cash-server log lines with this process id and the terminal's HWID, and the first line of
        /// the plug-in's log.
        /// </summary>
        public void LayOut()
        {
            new XDocument(new XElement("config", new XElement("serverUrl", _info.ServerUrl))).Save(Path.Combine(CashServerPath, "config.xml"));
            var version = Version.Parse(_info.ApplicationVersion);
            var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            string hwid;
            using (var sha1 = SHA1.Create())
                hwid = string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(machineId)).Select(b => b.ToString("x2")));
            File.AppendAllText(Path.Combine(CashServerPath, "Logs", "cash-server.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} INFO Cash server started, ParentProcessId={Process.GetCurrentProcess().Id}\n" +
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} INFO Terminal hardware id ${version.Major}.{version.Minor}${hwid}\n");
            Write("INFO", $"Initialized as {_info.ApiVersion} plugin");
        }

        public void Attach()
        {
            PluginContext.Operations = this;
            PluginContext.Integration = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.ShutdownHandler = reason =>
            {
                Console.WriteLine($"[shutdown] {reason}");
                IsShutdownRequested = true;
            };
        }

        public void PrintMenu()
        {
            lock (_buttons)
            {
                Console.WriteLine("Plug-ins menu:");
                for (int i = 0; i < _buttons.Count; i++)
                    Console.WriteLine($"  {i + 1}. {_buttons[i].Caption}");
            }
            Console.WriteLine("Type a button's number, 'close' to close the cafe session or 'quit'.");
        }

        public bool Press(int number)
        {
            Action<(IViewManager, IReceiptPrinter)> callback;
            lock (_buttons)
            {
                if (number < 1 || number > _buttons.Count)
                    return false;
                callback = _buttons[number - 1].Callback;
            }
            callback((this, this));
            return true;
        }

        public void CloseCafeSession()
        {
            _allCafeSessionsClosed = true;
            Console.WriteLine("[cafe session] closed");
            foreach (var observer in _cafeSessionClosingObservers.ToList())
                observer.OnNext((this, this));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            lock (_buttons)
                _buttons.Add(button);
            return new Unsubscriber(() => { lock (_buttons) _buttons.Remove(button); });
        }

        public void AddNotificationMessage(string message, string source) => Console.WriteLine($"[notification] {source}: {message}");
        public void AddWarningMessage(string message, string source) => Console.WriteLine($"[warning] {source}: {message}");
        public void AddErrorMessage(string message, string source) => Console.WriteLine($"[error] {source}: {message}");
        public void ShowOkPopup(string title, string message) => Console.WriteLine($"[popup] {title}: {message}");

        public IRestaurant GetHostRestaurant() => _info.Restaurant;
        public ITerminalsGroup GetHostTerminalsGroup() => _info.TerminalsGroup;
        public ITerminal GetHostTerminal() => _info.Terminal;
        public IHostTerminalSettings GetHostTerminalSettings() => _info.TerminalSettings;
        public bool IsAllCafeSessionsClosed() => _allCafeSessionsClosed;

        public IReadOnlyList<string> GetSupportedApiVersions(bool includeCurrent) => includeCurrent ? _info.SupportedApiVersions : _info.SupportedApiVersions.Where(x => x != _info.ApiVersion).ToList();
        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(Path.Combine(CashServerPath, "PluginConfigs", _pluginName)).FullName;
        public string GetApplicationVersion() => _info.ApplicationVersion;

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        public IDisposable Subscribe(IObserver<(IReceiptPrinter, IViewManager)> observer)
        {
            _cafeSessionClosingObservers.Add(observer);
            return new Unsubscriber(() => _cafeSessionClosingObservers.Remove(observer));
        }

        private void Write(string level, string message)
        {
            lock (_buttons)
                File.AppendAllText(PluginLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}\n");
        }

        private sealed class Unsubscriber : IDisposable
        {
            private readonly Action _unsubscribe;
            public Unsubscriber(Action unsubscribe) => _unsubscribe = unsubscribe;
            public void Dispose() => _unsubscribe();
        }
    }
}
