// Stand-in of the nopCommerce web host: finds plugins (plugin.json under Plugins/), loads their assemblies, keeps which are installed (plugins.json), installs, uninstalls and updates them, and publishes events to the consumers of installed plugins only.
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;
using Nop.Services.Events;
using Nop.Services.Plugins;

namespace Nop.Web.Infrastructure
{
    /// <summary>A plugin found in the Plugins folder</summary>
    public class PluginInfo
    {
        public PluginDescriptor Descriptor { get; init; }
        public string Folder { get; init; }
        public Assembly Assembly { get; init; }
        public Type PluginType { get; init; }
    }

    public class PluginManager
    {
        private static readonly List<string> _probingFolders = new();
        private static bool _resolvingHooked;

        private readonly object _lock = new();
        private Dictionary<string, string> _installed = new(StringComparer.InvariantCultureIgnoreCase);
        private string _installedFile;

        public IList<PluginInfo> Plugins { get; } = new List<PluginInfo>();

        #region Loading

        /// <summary>Reads every plugin.json under the folder and loads the plugin's assembly into the application</summary>
        public static PluginManager Load(string pluginsFolder)
        {
            var manager = new PluginManager();
            if (!Directory.Exists(pluginsFolder))
                return manager;

            HookAssemblyResolving();
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            foreach (var descriptionFile in Directory.EnumerateFiles(pluginsFolder, "plugin.json", SearchOption.AllDirectories).OrderBy(f => f))
            {
                var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(descriptionFile), options);
                var folder = Path.GetDirectoryName(descriptionFile);
                if (string.IsNullOrEmpty(descriptor?.SystemName) || string.IsNullOrEmpty(descriptor.FileName) || !File.Exists(Path.Combine(folder, descriptor.FileName)))
                    continue;

                lock (_probingFolders)
                    if (!_probingFolders.Contains(folder))
                        _probingFolders.Add(folder);

                var assembly = LoadAssembly(Path.Combine(folder, descriptor.FileName));
                manager.Plugins.Add(new PluginInfo
                {
                    Descriptor = descriptor,
                    Folder = folder,
                    Assembly = assembly,
                    PluginType = assembly.GetTypes().FirstOrDefault(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                });
            }

            return manager;
        }

        private static Assembly LoadAssembly(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            //a second host in the same process (tests) gets the assembly that is already loaded, or that the application references
            var loaded = AssemblyLoadContext.Default.Assemblies.FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null)
                return loaded;
            try
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(name));
            }
            catch (FileNotFoundException)
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
            }
        }

        /// <summary>Dependencies of plugins (ClosedXML…) that the host does not have are loaded from the plugin folders</summary>
        private static void HookAssemblyResolving()
        {
            lock (_probingFolders)
            {
                if (_resolvingHooked)
                    return;
                _resolvingHooked = true;
            }

            AssemblyLoadContext.Default.Resolving += (context, assemblyName) =>
            {
                string[] folders;
                lock (_probingFolders)
                    folders = _probingFolders.ToArray();

                var file = folders.Select(folder => Path.Combine(folder, assemblyName.Name + ".dll")).FirstOrDefault(File.Exists);
                return file == null ? null : context.LoadFromAssemblyPath(Path.GetFullPath(file));
            };
        }

        /// <summary>Types of the plugin assemblies that are concrete classes implementing the given type</summary>
        public IEnumerable<Type> FindTypes(Type type) =>
            Plugins.SelectMany(p => p.Assembly.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && type.IsAssignableFrom(t));

        /// <summary>Registers what the plugin assemblies bring: the plugin classes, the consumers of events, and runs their start-up classes</summary>
        public IList<INopStartup> ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            foreach (var plugin in Plugins.Where(p => p.PluginType != null))
                services.AddScoped(plugin.PluginType);

            foreach (var consumer in FindTypes(typeof(object)).Where(t => !t.ContainsGenericParameters))
                foreach (var consumerInterface in consumer.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumerInterface, consumer);

            var startups = FindTypes(typeof(INopStartup)).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
            foreach (var startup in startups)
                startup.ConfigureServices(services, configuration);

            return startups;
        }

        #endregion

        #region Installed plugins

        /// <summary>Reads the installed plugins (system name → version) kept beside the database</summary>
        public void UseInstalledPluginsFile(string file, bool reset)
        {
            lock (_lock)
            {
                _installedFile = file;
                if (reset && File.Exists(file))
                    File.Delete(file);

                _installed = File.Exists(file)
                    ? new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new(), StringComparer.InvariantCultureIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            }
        }

        private void SaveInstalled(string systemName, string version)
        {
            lock (_lock)
            {
                if (version == null)
                    _installed.Remove(systemName);
                else
                    _installed[systemName] = version;

                File.WriteAllText(_installedFile, JsonSerializer.Serialize(_installed, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        public bool IsInstalled(string systemName)
        {
            lock (_lock)
                return _installed.ContainsKey(systemName);
        }

        public string GetInstalledVersion(string systemName)
        {
            lock (_lock)
                return _installed.TryGetValue(systemName, out var version) ? version : null;
        }

        public IEnumerable<PluginInfo> InstalledPlugins => Plugins.Where(p => p.PluginType != null && IsInstalled(p.Descriptor.SystemName));

        /// <summary>Whether a class may take part in the host: the host's own always, a plugin's only while that plugin is installed</summary>
        public bool IsActive(Type type)
        {
            var plugin = Plugins.FirstOrDefault(p => p.Assembly == type.Assembly);
            return plugin == null || IsInstalled(plugin.Descriptor.SystemName);
        }

        public PluginInfo Find(string systemName) =>
            Plugins.FirstOrDefault(p => p.Descriptor.SystemName.Equals(systemName ?? string.Empty, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>The plugin class from the given services, with its descriptor</summary>
        public static IPlugin Resolve(PluginInfo plugin, IServiceProvider services)
        {
            var instance = (IPlugin)services.GetRequiredService(plugin.PluginType);
            instance.PluginDescriptor = plugin.Descriptor;
            return instance;
        }

        /// <summary>The installed plugins of the given kind, resolved from the given services</summary>
        public IEnumerable<T> GetInstalled<T>(IServiceProvider services) where T : class, IPlugin =>
            InstalledPlugins.Where(p => typeof(T).IsAssignableFrom(p.PluginType)).OrderBy(p => p.Descriptor.DisplayOrder).Select(p => (T)Resolve(p, services));

        #endregion

        #region Install, uninstall, update

        private static string ConnectionString(IServiceProvider services) => services.GetRequiredService<HostDataSettings>().ConnectionString;

        /// <summary>Creates the plugin's tables, runs its InstallAsync and records it as installed</summary>
        public async Task InstallAsync(PluginInfo plugin, IServiceProvider services)
        {
            if (IsInstalled(plugin.Descriptor.SystemName))
                throw new InvalidOperationException($"The plugin '{plugin.Descriptor.SystemName}' is already installed");

            MigrationManager.ApplyUpMigrations(plugin.Assembly, ConnectionString(services));
            try
            {
                await Resolve(plugin, services).InstallAsync();
            }
            catch
            {
                MigrationManager.ApplyDownMigrations(plugin.Assembly, ConnectionString(services));
                throw;
            }

            SaveInstalled(plugin.Descriptor.SystemName, plugin.Descriptor.Version);
            await services.GetRequiredService<IStaticCacheManager>().RemoveByPrefixAsync(string.Empty);
        }

        /// <summary>Runs the plugin's UninstallAsync, drops its tables and records it as not installed</summary>
        public async Task UninstallAsync(PluginInfo plugin, IServiceProvider services)
        {
            if (!IsInstalled(plugin.Descriptor.SystemName))
                throw new InvalidOperationException($"The plugin '{plugin.Descriptor.SystemName}' is not installed");

            await Resolve(plugin, services).UninstallAsync();
            MigrationManager.ApplyDownMigrations(plugin.Assembly, ConnectionString(services));
            SaveInstalled(plugin.Descriptor.SystemName, null);
            await services.GetRequiredService<IStaticCacheManager>().RemoveByPrefixAsync(string.Empty);
        }

        /// <summary>Calls UpdateAsync of each installed plugin whose plugin.json has a newer version than the installed one</summary>
        public async Task UpdatePluginsAsync(IServiceProvider rootServices)
        {
            foreach (var plugin in InstalledPlugins.ToList())
            {
                var installedVersion = GetInstalledVersion(plugin.Descriptor.SystemName);
                if (CompareVersions(installedVersion, plugin.Descriptor.Version) >= 0)
                    continue;

                using var scope = rootServices.CreateScope();
                using (EngineContext.UseScope(scope.ServiceProvider))
                    await Resolve(plugin, scope.ServiceProvider).UpdateAsync(installedVersion, plugin.Descriptor.Version);

                SaveInstalled(plugin.Descriptor.SystemName, plugin.Descriptor.Version);
            }
        }

        /// <summary>Versions as plugin.json writes them ("1.04"): as numbers when both are numbers, else as version strings</summary>
        public static int CompareVersions(string first, string second)
        {
            if (decimal.TryParse(first, NumberStyles.Number, CultureInfo.InvariantCulture, out var a) &&
                decimal.TryParse(second, NumberStyles.Number, CultureInfo.InvariantCulture, out var b))
                return a.CompareTo(b);

            if (Version.TryParse(first, out var va) && Version.TryParse(second, out var vb))
                return va.CompareTo(vb);

            return string.Compare(first, second, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        /// <summary>Every settings class of the host library, the host and the plugins</summary>
        public IEnumerable<Type> FindSettingsTypes() =>
            new[] { typeof(ISettings).Assembly, typeof(PluginManager).Assembly }.Concat(Plugins.Select(p => p.Assembly)).Distinct()
                .SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && typeof(ISettings).IsAssignableFrom(t));
    }

    /// <summary>Publishes an event to the consumers of the host and of the installed plugins: a plugin not installed hears nothing</summary>
    public class InstalledPluginsEventPublisher : EventPublisher
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly PluginManager _pluginManager;

        public InstalledPluginsEventPublisher(IServiceProvider serviceProvider, PluginManager pluginManager) : base(serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _pluginManager = pluginManager;
        }

        public override async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>().Where(consumer => _pluginManager.IsActive(consumer.GetType())))
                await consumer.HandleEventAsync(@event);
        }
    }
}
