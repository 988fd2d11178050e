// Stand-in for the front host program (not the real one): lays out the front folder, loads the
// plug-in from Plugins/<name>/ as the host does, and turns typed commands into host events.
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace FrontHost
{
    public static class Program
    {
        /// <summary>
        /// The process ends with this code when the plug-in reboots; the start script then starts
        /// the front again, as the real front starts the plug-in again.
        /// </summary>
        public const int RebootExitCode = 3;

        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var frontFolder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            var pluginFolder = Directory.GetDirectories(Path.Combine(frontFolder, "Plugins")).Single();
            var info = JsonConvert.DeserializeObject<FrontInfo>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front.json")));
            var front = new Front(info, frontFolder, Path.GetFileName(pluginFolder));
            front.LayOut();
            front.Attach();
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                if ((e.ExceptionObject as Exception)?.Message.Contains("REBOOT!") == true)
                {
                    Console.WriteLine("[reboot] the plug-in has ended the front; it is started again");
                    Environment.Exit(RebootExitCode);
                }
            };

            var pluginType = FindPluginType(pluginFolder);
            Console.WriteLine($"Starting {pluginType.FullName} as {info.ApiVersion} plugin; its log: {front.PluginLogPath}");
            var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);

            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    commands.Add(line.Trim());
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            if (!front.IsShutdownRequested)
                front.PrintMenu();
            while (!front.IsShutdownRequested)
            {
                if (!commands.TryTake(out var command, 200))
                {
                    if (commands.IsCompleted)
                        break;
                    continue;
                }
                if (command == "quit")
                    break;
                if (command == "close")
                    front.CloseCafeSession();
                else if (!int.TryParse(command, out var number) || !front.Press(number))
                    Console.WriteLine($"Unknown command '{command}'");
                if (!front.IsShutdownRequested)
                    front.PrintMenu();
            }

            plugin.Dispose();
            Console.WriteLine("Plug-in disposed");
            return 0;
        }

        private static Type FindPluginType(string pluginFolder)
        {
            foreach (var dll in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                var type = types.FirstOrDefault(x => typeof(IFrontPlugin).IsAssignableFrom(x) && x.IsClass && !x.IsAbstract);
                if (type != null)
                    return type;
            }
            throw new InvalidOperationException($"No {nameof(IFrontPlugin)} class in '{pluginFolder}'");
        }
    }
}
