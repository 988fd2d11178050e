using FrontHost;
using Get.Front.SamplePlugin.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Servers;
using System;
using System.IO;
using System.Xml.Linq;

namespace Tests
{
    /// <summary>
    /// The plug-in's own classes in this process, joined as the plug-in joins them, with the front
    /// stand-in's services in PluginContext and a front folder of made-up files.
    /// </summary>
    internal static class InProcessHost
    {
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"))).FullName;
        public static readonly string Repository = Directory.CreateDirectory(Path.Combine(Folder, "repository")).FullName;
        public static readonly int Port = FrontRun.FreePort();
        public static readonly string Url = $"http://127.0.0.1:{Port}";
        public static readonly StubServers Servers = new StubServers(Port, Repository);
        private static readonly Front Front;

        static InProcessHost()
        {
            var info = JsonConvert.DeserializeObject<FrontInfo>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front.json")));
            var front = Front = new Front(info, Folder, Path.GetFileName(Path.GetDirectoryName(typeof(SettingsHelper).Assembly.Location)));
            File.WriteAllText(Path.Combine(front.CashServerPath, "Logs", "cash-server.log"),
                "01 INFO start ParentProcessId=1111\n" +
                $"02 INFO hardware id $9.0${new string('a', 40)}\n" +
                "03 INFO start ParentProcessId=424242\n" +
                $"04 INFO hardware id $9.1${new string('b', 40)}\n" +
                "05 INFO other line\n");
            File.WriteAllText(front.PluginLogPath, "01 INFO Initialized as V8 plugin\n02 INFO Initialized as V9 plugin\n");
            new XDocument(new XElement("config", new XElement("serverUrl", "HTTP://Resto-Srv.Example:8080/RESTO"))).Save(Path.Combine(front.CashServerPath, "config.xml"));
            front.Attach();
            ApplySettings(new { localPath = Directory.CreateDirectory(Path.Combine(Folder, "local")).FullName });
            DependencyInjectionHelper.Initialize();
        }

        public static string Log => File.ReadAllText(Front.PluginLogPath);

        /// <summary>
        /// Writes settings.json where the plug-in looks for it (with the stand-in servers' URLs
        /// under the given ones) and has the plug-in read it.
        /// </summary>
        public static void ApplySettings(object settings)
        {
            var json = JObject.Parse(File.ReadAllText(Path.Combine(FrontRun.Root, "stubs/settings.json")).Replace("{port}", Port.ToString()).Replace("{updaterType}", "None"));
            json.Merge(JObject.FromObject(settings));
            File.WriteAllText(Path.Combine(SettingsHelper.LocalPath, "settings.json"), json.ToString());
            SettingsHelper.CheckAndOverrideSettings();
        }
    }
}
