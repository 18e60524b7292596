// Stand-in of the nopCommerce web host: the admin pages the plugin needs (plugins, warnings, log, access denied, products, manufacturers, picture upload, product search).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Logging;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using ILogger = Nop.Services.Logging.ILogger;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Infrastructure;
using Nop.Web.Models.Catalog;

namespace Nop.Web.Areas.Admin.Models.Common
{
    public record PluginListItemModel(PluginInfo Plugin, bool Installed, string InstalledVersion, string ConfigurationUrl);
}

namespace Nop.Web.Areas.Admin.Controllers
{
    public class HomeController : BaseAdminController
    {
        /// <summary>
        /// nopCommerce's admin home page shows the dashboard, but in this stub it only redirects to
        /// the plugin list.
        /// </summary>
        public IActionResult Index() => RedirectToAction("List", "Plugin");
    }

    public class PluginController : BaseAdminController
    {
        private readonly PluginManager _pluginManager;
        private readonly INotificationService _notificationService;
        private readonly ILogger _logger;

        public PluginController(PluginManager pluginManager, INotificationService notificationService, ILogger logger)
        {
            _pluginManager = pluginManager;
            _notificationService = notificationService;
            _logger = logger;
        }

        /// <summary>
        /// No action in this stub checks a permission, unlike nopCommerce, which requires
        /// ManagePlugins for the plugin pages and returns its access denied view otherwise.
        /// </summary>
        public IActionResult List()
        {
            var model = _pluginManager.Plugins.OrderBy(p => p.Descriptor.Group).ThenBy(p => p.Descriptor.DisplayOrder).Select(plugin =>
            {
                var installed = _pluginManager.IsInstalled(plugin.Descriptor.SystemName);
                var configurationUrl = installed && plugin.PluginType != null
                    ? PluginManager.Resolve(plugin, HttpContext.RequestServices).GetConfigurationPageUrl()
                    : null;
                return new PluginListItemModel(plugin, installed, _pluginManager.GetInstalledVersion(plugin.Descriptor.SystemName), configurationUrl);
            }).ToList();

            return View(model);
        }

        private async Task<IActionResult> ChangeAsync(string systemName, bool install)
        {
            var plugin = _pluginManager.Find(systemName);
            if (plugin?.PluginType == null)
            {
                _notificationService.ErrorNotification($"No plugin '{systemName}' was found");
                return RedirectToAction(nameof(List));
            }

            try
            {
                // This stub installs or uninstalls the plugin at once, while nopCommerce only
                // marks it and applies the change when the application restarts.
                if (install)
                    await _pluginManager.InstallAsync(plugin, HttpContext.RequestServices);
                else
                    await _pluginManager.UninstallAsync(plugin, HttpContext.RequestServices);

                _notificationService.SuccessNotification($"The plugin '{plugin.Descriptor.FriendlyName}' has been {(install ? "installed" : "uninstalled")}");
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync($"{(install ? "Install" : "Uninstall")} of the plugin '{plugin.Descriptor.SystemName}' failed: {exception.Message}", exception);
                _notificationService.ErrorNotification($"{(install ? "Install" : "Uninstall")} failed: {exception.Message}");
            }

            return RedirectToAction(nameof(List));
        }

        [HttpPost]
        public Task<IActionResult> Install(string systemName) => ChangeAsync(systemName, true);

        [HttpPost]
        public Task<IActionResult> Uninstall(string systemName) => ChangeAsync(systemName, false);
    }

    public class CommonController : BaseAdminController
    {
        private readonly IEventPublisher _eventPublisher;

        public CommonController(IEventPublisher eventPublisher)
        {
            _eventPublisher = eventPublisher;
        }

        public async Task<IActionResult> SystemWarning()
        {
            // This stub shows only what event handlers add, while nopCommerce's system warnings
            // page first runs its own checks and then publishes this event.
            var warningsEvent = new SystemWarningCreatedEvent();
            await _eventPublisher.PublishAsync(warningsEvent);
            return View(warningsEvent.SystemWarnings);
        }
    }

    public class LogController : BaseAdminController
    {
        private readonly IRepository<Log> _logRepository;

        public LogController(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        /// <summary>
        /// This stub shows at most the 500 newest entries, newest first with Id breaking ties,
        /// while nopCommerce's log page pages through entries with search filters.
        /// </summary>
        public async Task<IActionResult> List() =>
            View(await _logRepository.Table.OrderByDescending(l => l.CreatedOnUtc).ThenByDescending(l => l.Id).Take(500).ToListAsync());
    }

    public class SecurityController : BaseAdminController
    {
        private readonly ILocalizationService _localizationService;

        public SecurityController(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
        }

        public async Task<IActionResult> AccessDenied(string pageUrl)
        {
            ViewBag.PageUrl = pageUrl;
            return View(model: await _localizationService.GetResourceAsync("Admin.AccessDenied.Description"));
        }
    }

    public class ProductController : BaseAdminController
    {
        private readonly IProductService _productService;

        public ProductController(IProductService productService)
        {
            _productService = productService;
        }

        public async Task<IActionResult> List() => View(await _productService.SearchProductsAsync(showHidden: true));

        public async Task<IActionResult> Edit(int id)
        {
            var product = await _productService.GetProductByIdAsync(id);
            if (product == null || product.Deleted)
                return RedirectToAction(nameof(List));

            ViewBag.Product = product;
            return View(new ProductDetailsModel { Id = product.Id, Name = product.Name, ShortDescription = product.ShortDescription, Sku = product.Sku });
        }
    }

    public class ManufacturerController : BaseAdminController
    {
        private readonly IManufacturerService _manufacturerService;

        public ManufacturerController(IManufacturerService manufacturerService)
        {
            _manufacturerService = manufacturerService;
        }

        public async Task<IActionResult> List() => View(await _manufacturerService.GetAllManufacturersAsync(true));

        public async Task<IActionResult> Edit(int id)
        {
            var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(id);
            if (manufacturer == null || manufacturer.Deleted)
                return RedirectToAction(nameof(List));

            return View(new ManufacturerModel { Id = manufacturer.Id, Name = manufacturer.Name, Description = manufacturer.Description });
        }
    }

    public class PictureController : BaseAdminController
    {
        private readonly IPictureService _pictureService;

        public PictureController(IPictureService pictureService)
        {
            _pictureService = pictureService;
        }

        /// <summary>Stores an uploaded picture (multipart field "qqfile") and answers its id and URL</summary>
        [HttpPost]
        public async Task<IActionResult> AsyncUpload()
        {
            var file = Request.HasFormContentType ? Request.Form.Files["qqfile"] ?? Request.Form.Files.FirstOrDefault() : null;
            if (file == null || file.Length == 0)
                return Json(new { success = false, message = "No file uploaded" });

            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            var fileName = Path.GetFileName(file.FileName);
            var mimeType = !string.IsNullOrEmpty(file.ContentType) && file.ContentType != "application/octet-stream" ? file.ContentType
                : Path.GetExtension(fileName).ToLowerInvariant() switch
                {
                    ".png" => "image/png",
                    ".gif" => "image/gif",
                    ".webp" => "image/webp",
                    ".svg" => "image/svg+xml",
                    ".bmp" => "image/bmp",
                    _ => MimeTypes.ImageJpeg
                };

            var picture = await _pictureService.InsertPictureAsync(stream.ToArray(), mimeType, Path.GetFileNameWithoutExtension(fileName));
            var (imageUrl, _) = await _pictureService.GetPictureUrlAsync(picture, 100);
            return Json(new { success = true, pictureId = picture.Id, imageUrl });
        }
    }

    public class CategoryController : BaseAdminController
    {
        private readonly IProductService _productService;
        private readonly IWorkContext _workContext;

        public CategoryController(IProductService productService, IWorkContext workContext)
        {
            _productService = productService;
            _workContext = workContext;
        }

        /// <summary>The products of the "add products" popup as a grid: form fields SearchProductName, SearchManufacturerId, SearchVendorId, Draw, Start, Length</summary>
        [HttpPost]
        public async Task<IActionResult> ProductAddPopupList([FromForm] AddProductToCategorySearchModel searchModel)
        {
            var vendor = await _workContext.GetCurrentVendorAsync();
            var pageSize = searchModel.Length > 0 ? searchModel.Length : int.MaxValue;
            var products = await _productService.SearchProductsAsync(pageIndex: searchModel.Length > 0 ? searchModel.Page - 1 : 0, pageSize: pageSize,
                keywords: searchModel.SearchProductName, manufacturerId: searchModel.SearchManufacturerId,
                vendorId: vendor?.Id ?? searchModel.SearchVendorId, showHidden: true);

            return Json(new
            {
                data = products.Select(p => new { id = p.Id, name = p.Name, sku = p.Sku, published = p.Published }),
                draw = searchModel.Draw,
                recordsTotal = products.TotalCount,
                recordsFiltered = products.TotalCount
            });
        }
    }
}
