/*
 * Passes the plug-in's IPluginLogger calls on to the host log in PluginContext.Log. That static
 * property is read on every call, so the host must set it before the first message, and a new
 * value takes effect at once. Exceptions become text through their ToString output, so the stack
 * trace and any inner exceptions arrive inside one Error line.
 */
using Get.Front.SamplePlugin.Abstractions;
using Resto.Front.Api;
using System;

namespace Get.Front.SamplePlugin.Services
{
    /// <summary>
    /// Writes through the host's plugin log; the *Format overloads format their arguments first.
    /// </summary>
    internal class IikoSdkPluginLoggingService : IPluginLogger
    {
        /// <summary>
        /// While PluginContext.Log is still null, this and every other member here ends in a
        /// NullReferenceException.
        /// </summary>
        public void Info(string message) => PluginContext.Log.Info(message);
        public void Warn(string message) => PluginContext.Log.Warn(message);
        public void Error(string message) => PluginContext.Log.Error(message);
        /// <summary>
        /// A null exception interpolates to an empty string, so an empty Error line is written
        /// rather than an exception thrown.
        /// </summary>
        public void Error(Exception exception) => PluginContext.Log.Error($"{exception}");
        public void Error(string message, Exception exception) => PluginContext.Log.Error($"{message}: {exception}");

        /// <summary>
        /// Formatting runs before the host sees anything: ("v{0}", 3) logs "v3", while "{1}" with
        /// one argument throws FormatException and nothing is logged.
        /// </summary>
        public void InfoFormat(string format, object arg) => Info(string.Format(format, arg));
        public void InfoFormat(string format, object arg0, object arg1) => Info(string.Format(format, arg0, arg1));
        public void InfoFormat(string format, object arg0, object arg1, object arg2) => Info(string.Format(format, arg0, arg1, arg2));
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void WarnFormat(string format, object arg) => Warn(string.Format(format, arg));
        public void WarnFormat(string format, object arg0, object arg1) => Warn(string.Format(format, arg0, arg1));
        public void WarnFormat(string format, object arg0, object arg1, object arg2) => Warn(string.Format(format, arg0, arg1, arg2));
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
        public void ErrorFormat(string format, object arg) => Error(string.Format(format, arg));
        public void ErrorFormat(string format, object arg0, object arg1) => Error(string.Format(format, arg0, arg1));
        public void ErrorFormat(string format, object arg0, object arg1, object arg2) => Error(string.Format(format, arg0, arg1, arg2));
        public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));
    }
}
