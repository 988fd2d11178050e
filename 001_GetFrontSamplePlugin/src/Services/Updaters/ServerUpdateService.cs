/*
 * Abstract base for updaters: implements IUpdateService with every member abstract, so derived
 * classes supply initialization, update checks, main plugin updates, SDK support and disposal.
 */
using Get.Front.SamplePlugin.Abstractions;
using System;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Services.Updaters
{
    internal abstract class ServerUpdateService : IUpdateService
    {
        public abstract Task<bool> TryInit();

        public abstract Task CheckUpdates();

        public abstract void StartUpdateMainPlugin(bool restartAfterUpdate);

        public abstract bool SupportCurrentSDK(Version instancePluginVersion);

        public abstract void Dispose();
    }
}
