// Stand-in for an instance plug-in (not a real one): exported for MEF as IPluginInstance.
using Get.Front.SamplePlugin.Abstractions;
using Resto.Front.Api;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;

namespace SampleInstance
{
    [Export(typeof(IPluginInstance))]
    public class SampleInstance : IPluginInstance
    {
        private string _config;

        public string Name => nameof(SampleInstance);
        public string InstancePath => Path.GetDirectoryName(GetType().Assembly.Location);
        public string FullName => GetType().Assembly.FullName;
        public string Version => FileVersionInfo.GetVersionInfo(GetType().Assembly.Location).FileVersion;
        public bool IsInitialized { get; private set; }

        public void Init()
        {
            IsInitialized = true;
            PluginContext.Log.Info($"{Name} {Version} initialized from '{InstancePath}'");
        }

        public void Execute() => PluginContext.Operations.AddNotificationMessage($"{Name} {Version} executed", Name);

        public void UpdateConfig(string newConfig) => _config = newConfig;

        public void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) => PluginContext.Log.Error($"{Name}: {e.ExceptionObject}");

        public void Dispose() => PluginContext.Log.Info($"{Name} disposed");
    }
}
