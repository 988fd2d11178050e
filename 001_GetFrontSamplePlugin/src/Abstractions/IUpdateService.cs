/*
 * Contract for an update service: async init and update checks, updating the main plugin, and
 * testing SDK support.
 */
using System;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Abstractions
{
    public interface IUpdateService : IDisposable
    {
        Task<bool> TryInit();
        Task CheckUpdates();
        void StartUpdateMainPlugin(bool restartAfterUpdate);
        bool SupportCurrentSDK(Version instancePluginVersion);
    }
}
