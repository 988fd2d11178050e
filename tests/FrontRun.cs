/*
 * Builds a throwaway run folder holding the plug-in's build output under Plugins/SamplePlugin, the
 * SampleInstance library in its Instance folder and a settings.json filled from the stubs
 * template. It also serves a repository folder through StubServers on a free loopback port. Start
 * runs FrontHost.exe under mono on that folder and gathers each standard output line into a list
 * that WaitFor watches under a lock. The expected order is: constructor, any repository or
 * settings files, Start, Send and WaitFor, then WaitForExit. Dispose kills a process still running
 * and stops the servers.
 */
using Servers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Lays out a run folder as stubs/run.sh does, with the servers stand-in in this process, and
    /// runs the front stand-in with the plug-in in a process of its own.
    /// </summary>
    internal sealed class FrontRun : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries folder to the first folder holding SamplePlugin.slnx.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// A test folder such as .../bin/Debug/net48 gives bin/Debug/net48, so the plug-in and
        /// stubs come from the tests' own configuration.
        /// </summary>
        public static readonly string Output = $"bin/{new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name}/net48";
        /// <summary>
        /// Every output line, plus "&lt;end&gt;" once the stream closes; it is also the monitor
        /// WaitFor waits on.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        private readonly StubServers _servers;
        private Process _process;

        public FrontRun(string updaterType)
        {
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "front-" + Guid.NewGuid().ToString("N"))).FullName;
            PluginFolder = Path.Combine(Folder, "Plugins", "SamplePlugin");
            Repository = Directory.CreateDirectory(Path.Combine(Folder, "repository")).FullName;
            CopyFolder(Path.Combine(Root, "001_GetFrontSamplePlugin/src", Output), PluginFolder);
            Directory.CreateDirectory(Path.Combine(PluginFolder, "Instance"));
            File.Copy(Path.Combine(Root, "stubs/SampleInstance", Output, "SampleInstance.dll"), Path.Combine(PluginFolder, "Instance", "SampleInstance.dll"));
            // Chosen before WriteSettings, which puts it in place of {port}, and before the
            // servers listen on it.
            Port = FreePort();
            WriteSettings(updaterType);
            _servers = new StubServers(Port, Repository);
        }

        public string Folder { get; }
        public string PluginFolder { get; }
        public string Repository { get; }
        public int Port { get; }
        public string Log => File.ReadAllText(Path.Combine(Folder, "CashServer", "Logs", "plugin-SamplePlugin.log"));
        public int ExitCode => _process.ExitCode;

        /// <summary>
        /// Every "/license" in the template becomes "/" plus licensePath, so "license?changed=1"
        /// yields .../license?changed=1. It may also be called while the front runs.
        /// </summary>
        public void WriteSettings(string updaterType, string licensePath = "license") =>
            File.WriteAllText(Path.Combine(PluginFolder, "settings.json"), File.ReadAllText(Path.Combine(Root, "stubs/settings.json"))
                .Replace("{port}", Port.ToString()).Replace("{updaterType}", updaterType).Replace("/license", "/" + licensePath));

        public FrontRun Start()
        {
            var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "stubs/FrontHost", Output, "FrontHost.exe")}\" \"{Folder}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Asks Mono to resolve file paths without regard to case.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(startInfo);
            _process.OutputDataReceived += (sender, e) =>
            {
                lock (_lines)
                {
                    // A null line means standard output closed; PulseAll wakes any WaitFor to see
                    // the new line or the end.
                    _lines.Add(e.Data ?? "<end>");
                    Monitor.PulseAll(_lines);
                }
            };
            _process.BeginOutputReadLine();
            return this;
        }

        public void Send(string command) => _process.StandardInput.WriteLine(command);

        /// <summary>
        /// Waits for an output line holding the text and returns all the output up to now.
        /// </summary>
        public string WaitFor(string text, int seconds = 60)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            lock (_lines)
            {
                // Lines seen before the call count too, so waiting twice for the same text returns
                // at once.
                while (!_lines.Any(x => x.Contains(text)))
                {
                    var left = deadline - DateTime.Now;
                    // Fails once time is up or output has ended, showing all output and the
                    // plug-in log.
                    if (left <= TimeSpan.Zero || _lines.Contains("<end>"))
                        throw new XunitException($"No line with '{text}' in:\n{string.Join("\n", _lines)}\nLog:\n{Log}");
                    Monitor.Wait(_lines, left);
                }
                return string.Join("\n", _lines);
            }
        }

        public void WaitForExit(int seconds = 60)
        {
            Assert.True(_process.WaitForExit(seconds * 1000), "The front stand-in did not end");
            // The call without a timeout also waits until the redirected output has been read to
            // its end.
            _process.WaitForExit();
        }

        public void Dispose()
        {
            if (_process != null && !_process.HasExited)
                _process.Kill();
            _servers.Dispose();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void CopyFolder(string source, string target)
        {
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps the path below source, skipping its separator: /x/net48/de/a.dll becomes
                // de/a.dll under target.
                var copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
        }

        /// <summary>
        /// The trailing separator is trimmed so GetDirectoryName goes up one folder, e.g.
        /// /r/tests/bin/ to /r/tests.
        /// </summary>
        private static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "SamplePlugin.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/', '\\')));
    }
}
