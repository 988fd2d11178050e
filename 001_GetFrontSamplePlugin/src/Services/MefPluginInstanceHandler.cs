/*
 * Finds the newest usable instance plugin on disk and runs it through MEF. TryStartInstance first
 * scans instance folders for the highest supported assembly version, then installs an assembly
 * resolver for that folder, composes the folder's exports into Instances, initialises each one and
 * adds a menu button that executes them. Instances also receive configuration updates through
 * UpdateConfig. The container, catalog and button are kept in one list, which Dispose releases
 * after removing the resolver.
 */
using Data.Abstractions;
using Data.Helpers;
using Get.Front.SamplePlugin.Abstractions;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Properties;
using Resto.Front.Api.UI;

namespace Get.Front.SamplePlugin.Services
{
    [Serializable]
    internal class MefPluginInstanceHandler : IPluginInstanceHandler
    {
        private readonly List<IDisposable> _subscriptions;
        private readonly IPluginLogger _logger;
        private readonly IUpdateService _updateService;
        AggregateCatalog _catalog;
        CompositionContainer _container;
        /// <summary>
        /// Kept so Dispose can detach the same delegate that LoadPlugin attached.
        /// </summary>
        ResolveEventHandler _assemblyResolve;
        public MefPluginInstanceHandler(IPluginLogger logger, IUpdateService updateService)
        {
            _subscriptions = new();
            _logger = logger;
            _updateService = updateService;
        }
        /// <summary>
        /// Filled by ComposeParts in LoadPlugin and null until then, which Execute and UpdateConfig
        /// check for.
        /// </summary>
        [ImportMany]
        public IEnumerable<IPluginInstance> Instances { get; set; }
        public string InstancePath { get; set; }
        public Version InstanceVersion { get; set; }
        /// <summary>
        /// Throws when no instance is found and otherwise returns true; any exception from loading
        /// also passes to the caller.
        /// </summary>
        public bool TryStartInstance()
        {
            var maxVersionAssemblyInfo = GetMaxVersionInstanceInfo() ?? throw new InvalidOperationException("Instance is null. REBOOT!");
            LoadPlugin(maxVersionAssemblyInfo);
            _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.MainPluginName}: Выполнить", Execute));
            return true;
        }
        public KeyValuePair<string, Version>? GetMaxVersionInstanceInfo()
        {
            var maxVersionAssemblyInfo = default(KeyValuePair<string, Version>?);
            var assemblyPaths = new List<string>();
            var instanceDirs = Directory.GetDirectories(SettingsHelper.LocalPath).Where(x => x.ToLower().Contains("instance"));
            if (instanceDirs == null || !instanceDirs.Any()) return null;
            foreach (var dirPath in instanceDirs)
                assemblyPaths.AddRange(Directory.GetFiles(dirPath, "*.dll"));
            foreach (var path in assemblyPaths)
            {
                // A file whose version info cannot be read or parsed, or that has no product name,
                // is logged and skipped without stopping the scan.
                try
                {
                    var assemblyInfo = FileVersionInfo.GetVersionInfo(path);
                    var fullVersion = VersionHelper.EnsureFullVersionFormat(assemblyInfo.FileVersion);
                    var assemblyVersion = Version.Parse(fullVersion);
                    var folder = Path.GetDirectoryName(path);
                    var folderName = Path.GetFileName(folder);
                    _logger.Warn($"Folder '{folderName}' contains assembly '{assemblyInfo.ProductName}'[{assemblyVersion}]");
                    if (assemblyInfo.ProductName.ToLower().Contains("instance") &&
                        (!maxVersionAssemblyInfo.HasValue || maxVersionAssemblyInfo.Value.Value < assemblyVersion) &&
                        _updateService.SupportCurrentSDK(assemblyVersion))
                    {
                        // These are overwritten with each new best, so after the loop they
                        // describe the returned folder and version.
                        InstanceVersion = assemblyVersion;
                        SamplePlugin.InstancePluginVersion = assemblyVersion;
                        InstancePath = folder;
                        maxVersionAssemblyInfo = new(folder, assemblyVersion);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error check assembly " + path + ": " + ex.Message);
                }
            }
            return maxVersionAssemblyInfo;
        }
        /// <summary>
        /// The resolver is attached before the catalog loads the folder, so dependencies of the
        /// instance assemblies can be found there; it returns null for names with no matching file,
        /// which leaves the load to other resolvers or to fail.
        /// </summary>
        private void LoadPlugin(KeyValuePair<string, Version> maxVersionAssembly)
        {
            // Resolves dependencies from the selected instance folder. The handler stays
            // registered until Dispose removes it.
            AppDomain.CurrentDomain.AssemblyResolve += _assemblyResolve = (sender, args) =>
            {
                AssemblyName assemblyName = new AssemblyName(args.Name);
                string assemblyPath = Path.Combine(InstancePath, assemblyName.Name + ".dll");
                return File.Exists(assemblyPath) ? Assembly.LoadFile(assemblyPath) : null;
            };
            _logger.Info($"Using instsnce[{maxVersionAssembly.Value}] from '{Path.GetFileName(InstancePath)}'");
            DirectoryCatalog directoryPluginCatalog = new DirectoryCatalog(maxVersionAssembly.Key);
            _catalog = new AggregateCatalog(directoryPluginCatalog);
            _container = new CompositionContainer(_catalog);
            // Fills Instances with every IPluginInstance export found in the folder; each one is
            // then initialised in enumeration order.
            _container.ComposeParts(this);
            // The container is added before the catalog, so Dispose releases it first.
            _subscriptions.Add(_container);
            _subscriptions.Add(_catalog);
            if (Instances == null) return;
            foreach (var instance in Instances)
                instance.Init();
        }
        /// <summary>
        /// Runs every instance in turn; an exception from one is logged and skips the instances
        /// after it.
        /// </summary>
        public void Execute((IViewManager viewManager, IReceiptPrinter printer) tuple)
        {
            try
            {
                if (Instances == null) return;
                foreach (var instance in Instances)
                    instance.Execute();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        /// <summary>
        /// Unlike Execute, this lets exceptions from an instance reach the caller.
        /// </summary>
        public void UpdateConfig(string newConfig)
        {
            if (Instances == null) return;
            foreach (var instance in Instances)
                instance.UpdateConfig(newConfig);
        }
        /// <summary>
        /// Detaching the resolver first keeps it from serving loads while the container and catalog
        /// are released.
        /// </summary>
        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= _assemblyResolve;
            _subscriptions?.ForEach(s => s?.Dispose());
        }
    }
}
