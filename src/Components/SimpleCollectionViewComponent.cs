/*
 * Renders product collections as a storefront widget. InvokeAsync compares the widget zone name
 * with the zones set in CollectionSettings and hands off to the home page, manufacturer page, info
 * message or product page handler, and the first match wins. Each handler checks its own enable
 * switches again and validates the object passed as additionalData. It then loads matching
 * collections through ICollectionService inside IStaticCacheManager, keyed by store, the current
 * customer's role IDs and, where relevant, the product or manufacturer ID. ICollectionModelFactory
 * turns the list into view models, which are rendered with a view path from ResolveViewPathHelper;
 * any failed check yields empty content instead of a view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SimpleCollection.Factories;
using MelveVo.Plugin.Misc.SimpleCollection.Helpers;
using MelveVo.Plugin.Misc.SimpleCollection.Infrastructure.Cache;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;
using MelveVo.Plugin.Misc.SimpleCollection.Models;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Web.Framework.Components;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Misc.SimpleCollection.Components
{
    /// <summary>
    /// Registered under the name SimpleCollection. Every handler returns an empty Content result
    /// whenever a switch, an input check or a lookup rules out output, so the zone then shows
    /// nothing rather than an error.
    /// </summary>
    [ViewComponent(Name = "SimpleCollection")]
    public class SimpleCollectionViewComponent : NopViewComponent
    {
        #region Fields

        private readonly ICollectionModelFactory _collectionModelFactory;
        private readonly IProductService _productService;
        private readonly IManufacturerService _manufacturerService;
        private readonly ICollectionService _collectionService;
        private readonly ICustomerService _customerService;
        private readonly IStoreContext _storeContext;
        private readonly IWorkContext _workContext;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly CollectionSettings _collectionSettings;

        /// <summary>
        /// Copied from CollectionSettings.showDebugInfo once, in the constructor, so a later change
        /// to the setting only affects instances created afterwards. It gates every WriteLog call.
        /// </summary>
        private bool _showDebugInfo = false;
        /// <summary>
        /// Used only to ask for the license status, which sets IsRegisted on each list model built
        /// below.
        /// </summary>
        private TestDataPlugin _tsd;
        private readonly ZENDATRALogger _zendatraLogger;

        public SimpleCollectionViewComponent(
            ICollectionModelFactory collectionModelFactory,
            IProductService productService,
            IManufacturerService manufacturerService,
            ICollectionService collectionService,
            ICustomerService customerService,
            IStoreContext storeContext,
            IWorkContext workContext,
            IStaticCacheManager staticCacheManager,
            CollectionSettings collectionSettings,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger)
        {
            _collectionModelFactory = collectionModelFactory;
            _productService = productService;
            _manufacturerService = manufacturerService;
            _collectionService = collectionService;
            _customerService = customerService;
            _storeContext = storeContext;
            _workContext = workContext;
            _staticCacheManager = staticCacheManager;
            _collectionSettings = collectionSettings;
            _tsd = vsn;

            _showDebugInfo = _collectionSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Forwards to the logger only while debug output is on. Callers also test _showDebugInfo
        /// before calling, so that the interpolated message is not built at all when logging is
        /// off.
        /// </summary>
        private async Task WriteLog(string message)
        {
            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Sestaví řetězec obsahující seznam zákaznických skupin
        /// (rolí) zákazníka. Řetězec je sestaven pro účely 
        /// mezipaměti.
        /// </summary>
        private async Task<string> PrepareCustomerRolesAsync()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var customerRoleIds = await _customerService.GetCustomerRoleIdsAsync(customer);

            // Joining the role IDs, for example roles 3 and 7 giving "3,7", makes the cache key
            // differ between customers with different role sets, so a list cached for one role set
            // is not reused for another.
            return string.Join(',', customerRoleIds);
        }

        #endregion

        #region PublicComponents

        public async Task<IViewComponentResult> HomePage()
        {
            if (_showDebugInfo) await WriteLog($"{Seed.bol("", 61812)}");
            // Enabled is checked again here, so the handler stays gated even when it is called
            // directly and not through InvokeAsync.
            if (!_collectionSettings.Enabled)
                return Content("");

            if (!_collectionSettings.EnabledCollectionsOnHomePage)
                return Content("");

            var currentStore = await _storeContext.GetCurrentStoreAsync();
            // The key combines the store ID and the role string, so each store and role
            // combination gets its own cached list.
            var collectionsOnHomePageKey = _staticCacheManager.PrepareKeyForDefaultCache(
                ModelCacheEventConsumer.CollectionsOnHomePageKey,
                currentStore.Id,
                await PrepareCustomerRolesAsync());
            // GetAsync returns the cached list for the key when one is present; otherwise it runs
            // the search below and caches the result. ToList materializes the items, so the cached
            // value is a concrete list rather than a deferred query.
            var collectionItems = await _staticCacheManager.GetAsync(
                collectionsOnHomePageKey,
                async () =>
                {
                    // No product or manufacturer filter is passed, and the ninth argument is true
                    // where the other handlers pass false. A page size of int.MaxValue - 1
                    // requests every match in a single page.
                    var items = await _collectionService.SearchCollectionsAsync(
                        "", 0, 0, currentStore.Id, 0, 0, int.MaxValue - 1,
                        ProductSortingEnum.Position, true, false, true);
                    return items.ToList();
                });

            if (!collectionItems.Any())
                return Content("");

            // IsRegisted is true only when the license status equals Registered; PluginPath comes
            // from PluginLog.Folder.
            var model = new SimpleCollectionListModel
            {
                IsRegisted = await _tsd.GetLicenseStatusAsync() == LicenseStatus.Registered,
                PluginPath = PluginLog.Folder
            };

            // The resolved box view path is stored on the model, so the rendered view receives it
            // along with the collections.
            model.CollectionBoxPath = await ResolveViewPathHelper.GetThemesPathAsync(Seed.bol("", 62395));

            // A limit of zero or less means no limit and is replaced by int.MaxValue - 1. With a
            // limit of 3 and five cached items, only the first three in the order the search
            // returned them are built.
            var maximumCollectionsOnHomePage = _collectionSettings.MaximumCollectionsOnHomePage;
            if (maximumCollectionsOnHomePage <= 0)
            {
                maximumCollectionsOnHomePage = int.MaxValue - 1;
            }

            // Each collection model is built and awaited one at a time, so Collections keeps the
            // cached order.
            foreach (var collectionItem in collectionItems.Take(maximumCollectionsOnHomePage))
            {
                var collectionModel = await _collectionModelFactory.PrepareSimpleCollectionModelAsync(collectionItem);
                model.Collections.Add(collectionModel);
            }

            return View(await ResolveViewPathHelper.GetThemesPathAsync(Seed.bol("", 61483)), model);
        }

        public async Task<IViewComponentResult> ManufacturerPage(object additionalData = null)
        {
            if (!_collectionSettings.Enabled)
                return Content("");

            if (!_collectionSettings.EnabledCollectionsOnManufacturerPage)
                return Content("");

            // Only a ManufacturerModel is accepted. Null or any other type gives empty output
            // before the settings-independent work starts.
            if (additionalData == null)
                return Content("");

            if (!(additionalData is ManufacturerModel))
                return Content("");

            //ManufacturerModel
            var manufacturerId = ((ManufacturerModel)additionalData).Id;

            if (_showDebugInfo) await WriteLog($"{Seed.bol("", 60158)}{manufacturerId}");

            // An Id of 0 is rejected before any manufacturer lookup is made.
            if (manufacturerId == 0)
            {
                return Content("");
            }

            // A deleted or unpublished manufacturer is treated the same as a missing one and shows
            // no collections.
            var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(manufacturerId);
            if (manufacturer == null
                || manufacturer.Deleted
                || !manufacturer.Published)
            {
                return Content("");
            }

            var currentStore = await _storeContext.GetCurrentStoreAsync();
            // The key also includes the manufacturer ID, so each manufacturer is cached separately
            // per store and role set.
            var collectionsByManufacturerKey = _staticCacheManager.PrepareKeyForDefaultCache(
                ModelCacheEventConsumer.CollectionsByManufacturerKey,
                manufacturerId,
                currentStore.Id,
                await PrepareCustomerRolesAsync());
            var manufacturerCollectionItems = await _staticCacheManager.GetAsync(
                collectionsByManufacturerKey,
                async () =>
                {
                    var items = await _collectionService.SearchCollectionsAsync(
                        "", 0, manufacturerId, currentStore.Id, 0, 0, int.MaxValue - 1,
                        ProductSortingEnum.Position, false, false, true);
                    return items.ToList();
                });
            // The ShowOnManufactrurerPage filter runs after the cache. The cached entry therefore
            // holds all of the manufacturer's collections, and only the flagged ones are shown.
            var collectionItems = manufacturerCollectionItems.Where(c => c.ShowOnManufactrurerPage).ToList();

            if (_showDebugInfo) await WriteLog($"{Seed.bol("", 60158)}{manufacturerId}{Seed.bol("", 60586)}{collectionItems.Count()}");

            if (!collectionItems.Any())
            {
                return Content("");
            }
            // Both Id and ManufactureId carry the manufacturer ID.
            var model = new SimpleCollectionListModel
            {
                Id = manufacturerId,
                ManufactureId = manufacturerId,
                IsRegisted = await _tsd.GetLicenseStatusAsync() == LicenseStatus.Registered,
                PluginPath = PluginLog.Folder
            };
            model.CollectionBoxPath = await ResolveViewPathHelper.GetThemesPathAsync(Seed.bol("", 58404));

            // Same rule as on the home page: zero or less removes the limit.
            var maximumCollectionsOnManufacturerPage = _collectionSettings.MaximumCollectionsOnManufacturerPage;
            if (maximumCollectionsOnManufacturerPage <= 0)
            {
                maximumCollectionsOnManufacturerPage = int.MaxValue - 1;
            }

            foreach (var collectionItem in collectionItems.Take(maximumCollectionsOnManufacturerPage))
            {
                var collectionModel = await _collectionModelFactory.PrepareSimpleCollectionModelAsync(collectionItem);
                model.Collections.Add(collectionModel);
            }

            return View(await ResolveViewPathHelper.GetThemesPathAsync(Seed.bol("", 58760)), model);
        }

        /// <summary>
        /// Shows collections that contain a given product; the zones it answers to are set
        /// separately from the product page zone.
        /// </summary>
        public async Task<IViewComponentResult> InfoMessage(object additionalData = null)
        {
            if (!_collectionSettings.Enabled)
                return Content("");

            if (!_collectionSettings.EnabledInfoMessage)
                return Content("");
            if (_showDebugInfo) 
                await WriteLog($"{Seed.bol("", 59203)}{additionalData}");
            if (additionalData == null)
                return Content("");
            var productId = 0;
            // Both product details and product overview models are accepted. Any other type leaves
            // productId at 0, which the check below turns into empty output.
            if (additionalData is ProductDetailsModel)
                productId = ((ProductDetailsModel)additionalData).Id;
            else if (additionalData is ProductOverviewModel)
                productId = ((ProductOverviewModel)additionalData).Id;

            if (_showDebugInfo) await WriteLog($"{Seed.bol("", 62661)}{productId}");

            if (productId == 0)
            {
                return Content("");
            }

            // A deleted or unpublished product gets no info message, the same as a missing one.
            var product = await _productService.GetProductByIdAsync(productId);
            if (product == null
                || product.Deleted
                || !product.Published)
            {
                return Content("");
            }

            var currentStore = await _storeContext.GetCurrentStoreAsync();
            // The same key and the same search arguments are used in ProductPage, so the two
            // handlers share one cached list per product, store and role set.
            var collectionsByProductKey = _staticCacheManager.PrepareKeyForDefaultCache(
                ModelCacheEventConsumer.CollectionsByProductKey,
                productId,
                currentStore.Id,
                await PrepareCustomerRolesAsync());
            var collectionItems = await _staticCacheManager.GetAsync(
                collectionsByProductKey,
                async () =>
                {
                    var items = await _collectionService.SearchCollectionsAsync(
                        "", productId, 0, currentStore.Id, 0, 0, int.MaxValue - 1,
                        ProductSortingEnum.Position, false, false, true);
                    return items.ToList();
                });

            if (_showDebugInfo) await WriteLog($"{Seed.bol("", 61096)}{collectionItems.Count}");

            if (!collectionItems.Any())
            {
                return Content("");
            }

            // Unlike the home and manufacturer handlers, no CollectionBoxPath is set and no count
            // limit applies.
            var model = new SimpleCollectionListModel
            {
                Id = productId,
                ProductId = productId,
                IsRegisted = await _tsd.GetLicenseStatusAsync() == LicenseStatus.Registered,
                PluginPath = PluginLog.Folder
            };

            // Collections are ordered by DisplayOrder ascending, and every matching collection is
            // included.
            foreach (var collectionItem in collectionItems.OrderBy(c => c.DisplayOrder))
            {
                var collectionModel = await _collectionModelFactory.PrepareSimpleCollectionModelAsync(collectionItem);
                model.Collections.Add(collectionModel);
            }

            return View(await ResolveViewPathHelper.GetThemesPathAsync(Seed.bol("", 61196)), model);
        }

        /// <summary>
        /// Renders a single collection that contains the viewed product, without that product in
        /// its list.
        /// </summary>
        public async Task<IViewComponentResult> ProductPage(object additionalData = null)
        {
            if (!_collectionSettings.Enabled)
                return Content("");

            if (!_collectionSettings.EnabledCollectionsOnProductPage)
                return Content("");

            if (additionalData == null)
                return Content("");

            if (!(additionalData is ProductDetailsModel))
                return Content("");

            // The type check above guarantees that this cast succeeds.
            var productId = ((ProductDetailsModel)additionalData).Id;

            if (_showDebugInfo) await WriteLog($"{Seed.bol("", 63477)}{productId}");

            if (productId == 0)
            {
                return Content("");
            }

            var product = await _productService.GetProductByIdAsync(productId);
            if (product == null
                || product.Deleted
                || !product.Published)
            {
                return Content("");
            }

            var currentStore = await _storeContext.GetCurrentStoreAsync();
            var collectionsByProductKey = _staticCacheManager.PrepareKeyForDefaultCache(
                ModelCacheEventConsumer.CollectionsByProductKey,
                productId,
                currentStore.Id,
                await PrepareCustomerRolesAsync());
            var collectionItems = await _staticCacheManager.GetAsync(
                collectionsByProductKey,
                async () =>
                {
                    var items = await _collectionService.SearchCollectionsAsync(
                        "", productId, 0, currentStore.Id, 0, 0, int.MaxValue - 1,
                        ProductSortingEnum.Position, false, false, true);
                    return items.ToList();
                });

            if (_showDebugInfo) await WriteLog($"{Seed.bol("", 63477)}{productId}{Seed.bol("", 63422)}{collectionItems.Count}");

            if (!collectionItems.Any())
            {
                return Content("");
            }

            // Only the collection with the lowest DisplayOrder is shown. FirstOrDefault returns an
            // item here because the list was just checked to be non-empty. This is the only
            // handler that passes true as the factory's second argument.
            var model = await _collectionModelFactory.PrepareSimpleCollectionModelAsync(
                collectionItems.OrderBy(c => c.DisplayOrder).FirstOrDefault(),
                true);

            // The viewed product is removed from its own collection's product list.
            // SingleOrDefault expects at most one entry with this Id and throws if there are more.
            var productOverviewModel = model.Products.SingleOrDefault(s => s.Id == productId);
            if (productOverviewModel != null && productOverviewModel.Id != 0)
            {
                model.Products.Remove(productOverviewModel);
            }

            return View(await ResolveViewPathHelper.GetThemesPathAsync(Seed.bol("", 62198)), model);
        }

        /// <summary>
        /// Zones are tested in a fixed order: home page, manufacturer page, info message, product
        /// page. The first enabled match wins, so a zone set for two features only reaches the
        /// earlier one. Every comparison ignores case, and a zone setting that is blank never
        /// matches.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            if (string.IsNullOrWhiteSpace(widgetZone))
            {
                return Content("");
            }
            if (!_collectionSettings.Enabled)
            {
                return Content("");
            }

            if (_collectionSettings.EnabledCollectionsOnHomePage
                && !string.IsNullOrWhiteSpace(_collectionSettings.WidgetZoneHomePage)
                && widgetZone.Equals(_collectionSettings.WidgetZoneHomePage, StringComparison.InvariantCultureIgnoreCase))
            {
                return await HomePage();
            }

            if (_collectionSettings.EnabledCollectionsOnManufacturerPage
                && !string.IsNullOrWhiteSpace(_collectionSettings.WidgetZoneManufacturerPage)
                && widgetZone.Equals(_collectionSettings.WidgetZoneManufacturerPage, StringComparison.InvariantCultureIgnoreCase))
            {
                return await ManufacturerPage(additionalData);
            }

            // The info message setting may list several zones separated by commas. Entries are
            // trimmed and empty ones dropped, so " a, ,B " becomes "a" and "B", and matches the
            // zone "b".
            if (_collectionSettings.EnabledInfoMessage
                && !string.IsNullOrWhiteSpace(_collectionSettings.WidgetZoneInfoMessage)
                && _collectionSettings.WidgetZoneInfoMessage.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList().Any(w => w.Equals(widgetZone, StringComparison.InvariantCultureIgnoreCase)))
            {
                return await InfoMessage(additionalData);
            }

            if (_collectionSettings.EnabledCollectionsOnProductPage
                && !string.IsNullOrWhiteSpace(_collectionSettings.WidgetZoneProductPage)
                && widgetZone.Equals(_collectionSettings.WidgetZoneProductPage, StringComparison.InvariantCultureIgnoreCase))
            {
                return await ProductPage(additionalData);
            }

            // No configured zone matched this widget zone, so nothing is rendered.
            return Content("");
        }
        #endregion
    }
}
