using Data.DTOs;
using Data.Enums;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The repository updater through the plug-in's own classes as DependencyInjectionHelper joins
    /// them, and the Updater stand-in that ConsoleAppHandler launches.
    /// </summary>
    public class RepositoryUpdaterTests
    {
        private static readonly string UpdaterOutput = Path.Combine(FrontRun.Root, "stubs/Updater", FrontRun.Output);

        [Fact]
        public void AutoRepoStartFetchesTheUpdaterAndTheRefusedLicenceShutsThePluginDown()
        {
            // Not started yet, so the repository is filled before the plug-in first reads it.
            using (var run = new FrontRun("AutoRepo"))
            {
                File.WriteAllText(Path.Combine(run.Repository, "rules.json"), File.ReadAllText(Path.Combine(FrontRun.Root, "stubs/rules.json")).Replace("{port}", run.Port.ToString()));
                ZipFile.CreateFromDirectory(UpdaterOutput, Path.Combine(run.Repository, "Updater_1.1.zip"));
                run.Start();

                // The refused licence ends the run with an error, a shutdown and the plug-in
                // disposed. The updater is never asked for updates, though the instance from the
                // Instance folder was loaded.
                var output = run.WaitFor("Plug-in disposed");
                Assert.Contains("[error] SamplePlugin: Нет лицензии на плагин", output);
                Assert.Contains("[shutdown] Unlicensed", output);
                Assert.True(File.Exists(Path.Combine(run.PluginFolder, "Updater.exe")));
                Assert.True(File.Exists(Path.Combine(run.PluginFolder, "rules.json")));
                Assert.Contains("Using instsnce[1.0.0.0] from 'Instance'", run.Log);
                Assert.DoesNotContain("Updater 1.0.0.0: CheckUpdates", run.Log);
            }
        }

        [Fact]
        public async Task TryInitPicksTheUpdaterWithinTheRulesBounds()
        {
            // Adds an updater 1.2 needing minRefVersion 2.0 and a deprecated 1.3 to the template
            // rules; only Updater_1.1.zip exists in the repository.
            var (local, repository) = Prepare("bounds", rules =>
            {
                rules["updater"]["1.2"] = JObject.Parse(@"{ ""minRefVersion"": ""2.0"" }");
                rules["updater"]["1.3"] = JObject.Parse(@"{ ""minRefVersion"": ""1.0"", ""depricated"": true }");
            });
            ZipFile.CreateFromDirectory(UpdaterOutput, Path.Combine(repository, "Updater_1.1.zip"));

            using (var updater = DependencyInjectionHelper.GetService<IUpdateService>())
            {
                // TryInit must leave Updater.exe and rules.json in the local folder.
                Assert.True(await updater.TryInit());
                Assert.True(File.Exists(Path.Combine(local, "Updater.exe")));
                Assert.True(File.Exists(Path.Combine(local, "rules.json")));
                Assert.True(updater.SupportCurrentSDK(new Version(1, 1, 0, 0)));
                Assert.False(updater.SupportCurrentSDK(new Version(1, 5, 0, 0)));
            }
        }

        [Fact]
        public async Task TryInitFailsWithoutRulesOrWithOnlyDeprecatedUpdaters()
        {
            var (_, repository) = Prepare("norules", null);
            // Without rules.json to fetch, TryInit returns false.
            File.Delete(Path.Combine(repository, "rules.json"));
            using (var updater = DependencyInjectionHelper.GetService<IUpdateService>())
                Assert.False(await updater.TryInit());

            Prepare("deprecated", rules =>
            {
                // Marks every updater rule deprecated, so no updater version qualifies.
                foreach (var rule in (JObject)rules["updater"])
                    rule.Value["depricated"] = true;
            });
            using (var updater = DependencyInjectionHelper.GetService<IUpdateService>())
                Assert.False(await updater.TryInit());
            Assert.Contains("Could not find current version of Updater", InProcessHost.Log);
        }

        [Fact]
        public void UpdaterCheckUpdatesDownloadsTheNewerVersions()
        {
            // Main plug-in 1.1 is ruled for sdkVersion V9 while the request says v9; the test
            // expects the main update to be found all the same.
            var (local, repository) = Prepare("check", rules => rules["main"]["1.1"] = JObject.Parse(@"{ ""sdkVersion"": ""V9"" }"));
            // Updater.exe must sit in local, where updaterFullName points, for the handler to
            // launch it.
            CopyUpdater(local);
            ZipFile.CreateFromDirectory(UpdaterOutput, Path.Combine(repository, "Updater_1.1.zip"));
            var instance = Directory.CreateDirectory(Path.Combine(local, "instance-source")).FullName;
            File.Copy(Path.Combine(FrontRun.Root, "stubs/SampleInstance", FrontRun.Output, "SampleInstance.dll"), Path.Combine(instance, "SampleInstance.dll"));
            // The same folder with SampleInstance.dll is zipped as both the instance and the main
            // plug-in version 1.1.
            ZipFile.CreateFromDirectory(instance, Path.Combine(repository, "Instance_1.1.zip"));
            ZipFile.CreateFromDirectory(instance, Path.Combine(repository, "SamplePlugin_1.1.zip"));
            var request = new ConsoleAppDataCheckUpdateRequest
            {
                LocalPath = local,
                MainPluginVersion = new Version(1, 0, 0, 0),
                UpdaterPluginVersion = new Version(1, 0, 0, 0),
                InstancePluginVersion = new Version(1, 0, 0, 0),
                CurrentSdkVersion = "v9",
                PluginName = "SamplePlugin",
                PluginPathUrl = SettingsHelper.PluginPathUrl,
                UpdaterPathUrl = SettingsHelper.UpdaterPathUrl,
            };

            // Console output is captured so the notification printed during the launch can be
            // checked.
            var (result, console) = Capture(() => DependencyInjectionHelper.GetService<IConsoleAppHandler>().LaunchConsoleAppUpdater<ConsoleAppDataCheckUpdateResponse>(ConsoleAppMethod.CheckUpdates, request));

            Assert.True(result.Success);
            Assert.True(result.IsNeedUpdateUpdater);
            Assert.True(result.IsNeedUpdateInstance);
            Assert.True(result.IsNeedUpdateMainPlugin);
            // The updater and main plug-in stay as zips in local, while the instance zip is
            // unpacked into Instance_1.1.
            Assert.True(File.Exists(Path.Combine(local, "Updater_1.1.zip")));
            Assert.True(File.Exists(Path.Combine(local, "Instance_1.1", "SampleInstance.dll")));
            Assert.True(File.Exists(Path.Combine(local, "SamplePlugin_1.1.zip")));
            Assert.Contains("INFO Updater 1.0.0.0: CheckUpdates", InProcessHost.Log);
            Assert.Contains("INFO Newest versions: main '1.1.0.0', updater '1.1.0.0', instance '1.1.0.0'", InProcessHost.Log);
            Assert.Contains("[notification] SamplePlugin: Загружен экземпляр 1.1.0.0", console);
        }

        [Fact]
        public void StartUpdateMainPluginUnpacksTheDownloadedPlugin()
        {
            var (local, _) = Prepare("main", null);
            CopyUpdater(local);
            var source = Directory.CreateDirectory(Path.Combine(local, "source")).FullName;
            File.WriteAllText(Path.Combine(source, "SamplePlugin.dll"), "1.1");
            // The zip holds a text file named SamplePlugin.dll reading 1.1, so its unpacking shows
            // as changed content.
            ZipFile.CreateFromDirectory(source, Path.Combine(local, "SamplePlugin_1.1.zip"));

            var (_, console) = Capture(() =>
            {
                using (var updater = DependencyInjectionHelper.GetService<IUpdateService>())
                    updater.StartUpdateMainPlugin(false);
                return 0;
            });

            Assert.Equal("1.1", File.ReadAllText(Path.Combine(local, "SamplePlugin.dll")));
            Assert.False(File.Exists(Path.Combine(local, "SamplePlugin_1.1.zip")));
            Assert.Contains("StartUpdateMainPlugin result 'True'", InProcessHost.Log);
            Assert.Contains("[notification] SamplePlugin: Плагин SamplePlugin обновлён", console);
        }

        [Fact]
        public void UpdaterReplyWithoutDataOrWithoutResponseGivesDefault()
        {
            var (local, _) = Prepare("replies", null);
            var script = Path.Combine(local, "Updater.exe");
            // A Response with no data and a plain warning line with no Response must both give
            // null.
            foreach (var reply in new[] { @"{""type"":""Response"",""method"":""CheckUpdates""}", "[WARN] nothing to answer" })
            {
                // A shell script in place of Updater.exe prints the reply; chmod makes it
                // runnable.
                File.WriteAllText(script, $"#!/bin/sh\necho '{reply}'\n");
                Process.Start("chmod", $"+x {script}").WaitForExit();

                Assert.Null(DependencyInjectionHelper.GetService<IConsoleAppHandler>().LaunchConsoleAppUpdater<ConsoleAppDataCheckUpdateResponse>(ConsoleAppMethod.CheckUpdates, null));
            }
            // The bracketed warning printed by the program reaches the plug-in log as a WARN line.
            Assert.Contains("WARN nothing to answer", InProcessHost.Log);
        }

        /// <summary>
        /// Serves stubs/rules.json, changed as given, from a repository folder of its own, and
        /// points the plug-in's repository updater at it with a new LocalPath.
        /// </summary>
        private static (string Local, string Repository) Prepare(string name, Action<JObject> changeRules)
        {
            // A subfolder per name keeps each test's repository and local files apart; the stub
            // servers serve it under Url/name.
            var repository = Directory.CreateDirectory(Path.Combine(InProcessHost.Repository, name)).FullName;
            var local = Directory.CreateDirectory(Path.Combine(InProcessHost.Folder, name)).FullName;
            var rules = JObject.Parse(File.ReadAllText(Path.Combine(FrontRun.Root, "stubs/rules.json")).Replace("{port}", InProcessHost.Port.ToString()));
            changeRules?.Invoke(rules);
            File.WriteAllText(Path.Combine(repository, "rules.json"), rules.ToString());
            var url = $"{InProcessHost.Url}/{name}";
            // Every updater URL and updaterFullName point into this test's folders.
            InProcessHost.ApplySettings(new { updaterType = "AutoRepo", localPath = local, updaterFullName = Path.Combine(local, "Updater.exe"), rulesUrl = $"{url}/rules.json", pluginPathUrl = url, updaterPathUrl = url });
            // Rebuilt after the settings change, so services handed out later use them.
            DependencyInjectionHelper.Initialize();
            return (local, repository);
        }

        private static void CopyUpdater(string local)
        {
            // Top-level files only, overwriting any earlier copy.
            foreach (var file in Directory.GetFiles(UpdaterOutput))
                File.Copy(file, Path.Combine(local, Path.GetFileName(file)), true);
        }

        private static (T Result, string Console) Capture<T>(Func<T> action)
        {
            var console = Console.Out;
            var writer = new StringWriter();
            // Wrapped with TextWriter.Synchronized so concurrent writes are serialized.
            Console.SetOut(TextWriter.Synchronized(writer));
            try
            {
                // action runs before writer.ToString() is read, as tuple parts are evaluated left
                // to right.
                return (action(), writer.ToString());
            }
            finally
            {
                // The original writer comes back even when action throws.
                Console.SetOut(console);
            }
        }
    }
}
