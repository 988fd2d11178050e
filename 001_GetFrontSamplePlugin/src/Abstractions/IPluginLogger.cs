/*
 * Internal logging contract that extends ILoggerService with format-style Info, Warn and Error
 * methods. Each level has one, two and three argument overloads plus a params array overload,
 * following the string.Format pattern so callers can pass arguments without building the message
 * text first.
 */
using Data.Abstractions;

namespace Get.Front.SamplePlugin.Abstractions
{
    interface IPluginLogger : ILoggerService
    {
        void InfoFormat(string format, object arg);
        void InfoFormat(string format, object arg0, object arg1);
        void InfoFormat(string format, object arg0, object arg1, object arg2);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, object arg);
        void WarnFormat(string format, object arg0, object arg1);
        void WarnFormat(string format, object arg0, object arg1, object arg2);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, object arg);
        void ErrorFormat(string format, object arg0, object arg1);
        void ErrorFormat(string format, object arg0, object arg1, object arg2);
        void ErrorFormat(string format, params object[] args);
    }
}
