// Stand-in of the nopCommerce web host: the admin menu (the host's nodes, then what each installed menu plugin adds).
using Microsoft.AspNetCore.Routing;
using ILogger = Nop.Services.Logging.ILogger;
using Nop.Web.Framework;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Infrastructure
{
    public class AdminMenu
    {
        private readonly PluginManager _pluginManager;
        private readonly IServiceProvider _services;
        private readonly ILogger _logger;

        public AdminMenu(PluginManager pluginManager, IServiceProvider services, ILogger logger)
        {
            _pluginManager = pluginManager;
            _services = services;
            _logger = logger;
        }

        /// <summary>
        /// This stub makes every node visible, while nopCommerce hides admin menu nodes whose
        /// permissions the current customer lacks.
        /// </summary>
        private static SiteMapNode Node(string systemName, string title, string controller = null, string action = null, params SiteMapNode[] children) => new()
        {
            SystemName = systemName,
            Title = title,
            ControllerName = controller,
            ActionName = action,
            RouteValues = new RouteValueDictionary { ["area"] = AreaNames.Admin },
            Visible = true,
            ChildNodes = children.ToList()
        };

        public async Task<SiteMapNode> BuildAsync()
        {
            var root = Node("Home", "Home", null, null,
                Node("Catalog", "Catalog", null, null,
                    Node("Products", "Products", "Product", "List"),
                    Node("Manufacturers", "Manufacturers", "Manufacturer", "List"),
                    Node("Product reviews", "Product reviews")),
                Node("Configuration", "Configuration", null, null,
                    Node("Local plugins", "Plugins", "Plugin", "List")),
                Node("System", "System", null, null,
                    Node("Warnings", "Warnings", "Common", "SystemWarning"),
                    Node("System log", "Log", "Log", "List")));

            foreach (var plugin in _pluginManager.GetInstalled<IAdminMenuPlugin>(_services))
            {
                try
                {
                    await plugin.ManageSiteMapAsync(root);
                }
                catch (Exception exception)
                {
                    await _logger.ErrorAsync($"The admin menu of the plugin '{plugin.PluginDescriptor.SystemName}' failed: {exception.Message}", exception);
                }
            }

            return root;
        }
    }
}
