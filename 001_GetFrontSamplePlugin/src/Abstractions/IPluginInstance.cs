/*
 * Contract for one loaded plugin instance: its identity, path and version, whether it is
 * initialized, init and execute calls, config updates, an unhandled exception handler, and
 * disposal.
 */
using Get.Front.SamplePlugin.Dtos;
using System;

namespace Get.Front.SamplePlugin.Abstractions
{
    public interface IPluginInstance : IDisposable
    {
        string Name { get; }
        string InstancePath { get; }
        string FullName { get; }
        string Version { get; }
        bool IsInitialized { get; }
        void Init();
        void Execute();
        void UpdateConfig(string newConfig);
        void OnUnhandledException(object sender, UnhandledExceptionEventArgs e);
    }
}
