/*
 * Runs a console app operation and returns its reply as the requested message data type.
 */
using Data.Abstractions;
using Data.Enums;

namespace Get.Front.SamplePlugin.Abstractions
{
    public interface IConsoleAppHandler
    {
        V LaunchConsoleAppUpdater<V>( ConsoleAppMethod method, IConsoleAppMessageData obj = null) where V : IConsoleAppMessageData;
    }
}
