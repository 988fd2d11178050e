/*
 * Drives the plug-in's helpers and its instance handler directly inside the test process through
 * InProcessHost, whose made-up log, config and stub servers supply the host facts. Settings are
 * static and shared, so each test first rewrites settings.json with ApplySettings and has the
 * plug-in reread it. Instance folders are filled with small assemblies emitted at run time, each
 * carrying only a name, a version and a product resource.
 */
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the plug-in's jobs rest on, through its own classes in this process.
    /// </summary>
    public class PluginRulesTests
    {
        [Fact]
        public async Task HostFactsComeFromTheNewestLogLinesAndTheConfig()
        {
            // Rewrites settings from the template before the facts are read.
            InProcessHost.ApplySettings(new { });
            await IikoHelper.SetProps();

            // InProcessHost's log has two hardware id and two start lines; the later ones, b
            // repeated 40 times and 424242, win.
            Assert.Equal(new string('b', 40), IikoHelper.Hwid);
            Assert.Equal(424242, IikoHelper.FrontProcessId);
            // Taken from the last line of the plug-in log, which says V9.
            Assert.Equal("v9", IikoHelper.CurrentSdkVersion);
            Assert.Equal("http://resto-srv.example:8080/", IikoHelper.IikoServerUrl);
            Assert.Equal(1001, IikoHelper.CrmId);
        }

        [Fact]
        public async Task DealerIsTheFirstHeadingAndEmptyWithoutOne()
        {
            File.WriteAllText(Path.Combine(InProcessHost.Repository, "two.html"), "<html><body><h1>Первый</h1><h1>Второй</h1></body></html>");
            File.WriteAllText(Path.Combine(InProcessHost.Repository, "none.html"), "<html><body><p>Нет</p></body></html>");

            InProcessHost.ApplySettings(new { partnersUrl = $"{InProcessHost.Url}/two.html" });
            await IikoHelper.SetProps();
            // Only the first of two h1 headings is used.
            Assert.Equal("Первый", IikoHelper.DealerName);

            InProcessHost.ApplySettings(new { partnersUrl = $"{InProcessHost.Url}/none.html" });
            await IikoHelper.SetProps();
            // A page without h1 gives an empty string, not null.
            Assert.Equal(string.Empty, IikoHelper.DealerName);
        }

        [Fact]
        public void AbsentSettingsKeepTheirValuesButAdditionalInfoAndUsersReset()
        {
            var user = Guid.NewGuid();
            InProcessHost.ApplySettings(new { allowPreview = true, updatePeriodTime = "00:30:00", additionalInfo = new { shop = 7 }, usersAssociations = new[] { user } });
            Assert.True(SettingsHelper.AllowPreview);
            Assert.Equal(7L, SettingsHelper.AdditionalInfo["shop"]);
            Assert.Equal(new[] { user }, SettingsHelper.UsersAssotiations);

            // Only updatePeriodTime is given, and it is unparsable, so it keeps 00:30:00. The
            // absent allowPreview stays true, while additionalInfo and usersAssociations fall back
            // to null.
            InProcessHost.ApplySettings(new { updatePeriodTime = "half an hour" });
            Assert.True(SettingsHelper.AllowPreview);
            Assert.Equal(TimeSpan.FromMinutes(30), SettingsHelper.UpdatePeriodTime);
            Assert.Null(SettingsHelper.AdditionalInfo);
            Assert.Null(SettingsHelper.UsersAssotiations);
        }

        [Fact]
        public void InstanceHandlerPicksTheHighestSupportedVersionOrNone()
        {
            var local = Path.Combine(InProcessHost.Folder, "instances");
            // Versions 1 to 3 share a product name and 4 has another. The updater takes only
            // versions below 3.0, so the lowercase instance_2 still counts and wins.
            MakeAssembly(Path.Combine(local, "Instance_1"), "Sample Instance", new Version(1, 0, 0, 0));
            MakeAssembly(Path.Combine(local, "instance_2"), "Sample Instance", new Version(2, 0, 0, 0));
            MakeAssembly(Path.Combine(local, "Instance_3"), "Sample Instance", new Version(3, 0, 0, 0));
            MakeAssembly(Path.Combine(local, "Instance_4"), "Other", new Version(4, 0, 0, 0));
            InProcessHost.ApplySettings(new { localPath = local });
            var handler = new MefPluginInstanceHandler(DependencyInjectionHelper.GetService<IPluginLogger>(), new UpdaterSupportingBelow(new Version(3, 0)));

            var found = handler.GetMaxVersionInstanceInfo();

            Assert.Equal(new KeyValuePair<string, Version>(Path.Combine(local, "instance_2"), new Version(2, 0, 0, 0)), found);
            Assert.Equal(new Version(2, 0, 0, 0), handler.InstanceVersion);

            // A localPath holding only a folder without an assembly gives null.
            Directory.CreateDirectory(Path.Combine(InProcessHost.Folder, "empty", "Other"));
            InProcessHost.ApplySettings(new { localPath = Path.Combine(InProcessHost.Folder, "empty") });
            Assert.Null(handler.GetMaxVersionInstanceInfo());
        }

        /// <summary>
        /// Emits an empty assembly named after the folder, with the given version and a version
        /// resource carrying the product name, saved as that name plus .dll inside the folder.
        /// </summary>
        private static void MakeAssembly(string folder, string product, Version version)
        {
            Directory.CreateDirectory(folder);
            var name = new AssemblyName(Path.GetFileName(folder)) { Version = version };
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
            builder.DefineDynamicModule(name.Name + ".dll", name.Name + ".dll");
            builder.DefineVersionInfoResource(product, version.ToString(), "", "", "");
            builder.Save(name.Name + ".dll");
        }

        private class UpdaterSupportingBelow : IUpdateService
        {
            private readonly Version _limit;
            public UpdaterSupportingBelow(Version limit) => _limit = limit;
            public bool SupportCurrentSDK(Version instancePluginVersion) => instancePluginVersion < _limit;
            public Task<bool> TryInit() => Task.FromResult(true);
            public Task CheckUpdates() => Task.CompletedTask;
            public void StartUpdateMainPlugin(bool restartAfterUpdate) { }
            public void Dispose() { }
        }
    }
}
