/*
 * Builds the storefront view models for a product collection from its localized fields, SEO data,
 * pictures, products, template and breadcrumb. PrepareSimpleCollectionModelAsync fills the shared
 * fields, then builds either a light model with one cached thumbnail or, when prepareFull is set,
 * the full page model with description, manufacturer, a cached picture gallery, products, template
 * view path and breadcrumb. Products come through PrepareCollectionProductsModelAsync when a
 * catalog command is given, which applies sorting, view mode, page size and paging, and through
 * GetProductsAsync otherwise. Both product paths search within the current store and pass the
 * results to the platform product model factory. Picture models and template view paths are cached
 * under keys built from the collection and the request context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using MelveVo.Plugin.Misc.SimpleCollection.Infrastructure.Cache;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;
using MelveVo.Plugin.Misc.SimpleCollection.Models;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Seo;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Web.Factories;
using Nop.Web.Models.Catalog;
using Nop.Web.Models.Media;

namespace MelveVo.Plugin.Misc.SimpleCollection.Factories;

/// <summary>
/// Represents the collection model factory implementation
/// </summary>
public class CollectionModelFactory : ICollectionModelFactory
{
    #region Fields

    private readonly IProductModelFactory _productModelFactory;
    private readonly ICatalogModelFactory _catalogModelFactory;
    private readonly ILocalizationService _localizationService;
    private readonly IUrlRecordService _urlRecordService;
    private readonly IManufacturerService _manufacturerService;
    private readonly IPictureService _pictureService;
    private readonly ICollectionService _collectionService;
    private readonly ICollectionTemplateService _collectionTemplateService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// Cache for picture models and template view paths; each entry is keyed by
    /// ModelCacheEventConsumer keys plus the values that change the result.
    /// </summary>
    private readonly IStaticCacheManager _cacheManager;
    /// <summary>
    /// Plugin settings that decide sorting, view-mode switching, page size options and thumbnail
    /// size for collections.
    /// </summary>
    private readonly CollectionSettings _collectionSettings;
    private readonly CatalogSettings _catalogSettings;
    private readonly SeoSettings _seoSettings;
    private readonly MediaSettings _mediaSettings;
    /// <summary>
    /// Copied from the settings once in the constructor, so a settings change is not seen by an
    /// instance that already exists; LogAMessageAsync checks it before writing.
    /// </summary>
    private bool showDebug;

    // Injecting our custom logger service.
    private readonly ZENDATRALogger _logger;

    #endregion

    #region Ctor

    public CollectionModelFactory(IProductModelFactory productModelFactory,
        ICatalogModelFactory catalogModelFactory,
        ILocalizationService localizationService,
        IUrlRecordService urlRecordService,
        IManufacturerService manufacturerService,
        IPictureService pictureService,
        ICollectionService collectionService,
        ICollectionTemplateService collectionTemplateService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        IStaticCacheManager cacheManager,
        CollectionSettings collectionSettings,
        CatalogSettings catalogSettings,
        SeoSettings seoSettings,
        MediaSettings mediaSettings,
        // Injecting our custom logger service.
        ZENDATRALogger zendatraLogger)
    {
        _productModelFactory = productModelFactory;
        _catalogModelFactory = catalogModelFactory;
        _localizationService = localizationService;
        _urlRecordService = urlRecordService;
        _manufacturerService = manufacturerService;
        _pictureService = pictureService;
        _collectionService = collectionService;
        _collectionTemplateService = collectionTemplateService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _cacheManager = cacheManager;
        _collectionSettings = collectionSettings;
        _catalogSettings = catalogSettings;
        _seoSettings = seoSettings;
        _mediaSettings = mediaSettings;
        // Captures the debug flag at construction; later checks read this copy rather than the
        // settings object.
        showDebug = _collectionSettings.showDebugInfo;

        // Injecting our custom logger service.
        _logger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Helper method to log messages with our custom logger service.
    /// </summary>
    /// <param name="message">The message to log</param>
    private async Task LogAMessageAsync(string message) {
        // Messages are dropped silently when debug info is off, so calls to this helper cost only
        // the flag check.
        if (showDebug) {
            await _logger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Get Collection Products.
    /// </summary>
    /// <param name="collectionId">Collection id</param>
    private async Task<IList<Product>> GetProductsAsync(int collectionId) {
        // Products are searched per store, so the same collection can list different products in
        // different stores.
        var store = await _storeContext.GetCurrentStoreAsync();

        // Loads one page starting at page index 0 with a size of int.MaxValue - 1, so in practice
        // every product of the collection comes back in position order with no paging.
        return await _collectionService.SearchCollectionProductsAsync(collectionId, store.Id, ProductSortingEnum.Position,
            0, int.MaxValue - 1);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Prepare the collection products model
    /// </summary>
    /// <param name="collection">Collection item</param>
    /// <param name="command">Catalog products command</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the collection products model
    /// </returns>
    public virtual async Task<CatalogProductsModel> PrepareCollectionProductsModelAsync(CollectionItem collection, CatalogProductsCommand command)
    {
        // Both arguments are required here; unlike PrepareSimpleCollectionModelAsync, a missing
        // command is an error.
        if (collection == null)
            throw new ArgumentNullException(nameof(collection));

        if (command == null)
            throw new ArgumentNullException(nameof(command));

        // The model starts with only the ajax-loading flag; sorting, view mode, page size and
        // products are added in the steps below.
        var model = new CatalogProductsModel
        {
            UseAjaxLoading = _catalogSettings.UseAjaxCatalogProductsLoading
        };

        //sorting
        if (_collectionSettings.AllowProductSorting)
            await _catalogModelFactory.PrepareSortingOptionsAsync(model, command);
        else
            command.OrderBy = (int)ProductSortingEnum.Position;

        //view mode
        if (_collectionSettings.AllowProductViewModeChanging)
            await _catalogModelFactory.PrepareViewModesAsync(model, command);
        else
            model.ViewMode = _catalogSettings.DefaultViewMode;

        //page size
        await _catalogModelFactory.PreparePageSizeOptionsAsync(model, command,
            _collectionSettings.AllowCustomersToSelectPageSize,
            _collectionSettings.PageSizeOptions,
            _collectionSettings.PageSize > 0 ? _collectionSettings.PageSize : int.MaxValue - 1);

        //products
        var store = await _storeContext.GetCurrentStoreAsync();

        // A null OrderBy becomes 0 cast to ProductSortingEnum, and PageNumber is one-based while
        // the search takes a zero-based index, so page 3 asks for index 2. With sorting disabled,
        // OrderBy was forced to Position above.
        var products = await _collectionService.SearchCollectionProductsAsync(collection.Id, store.Id, (ProductSortingEnum)command.OrderBy.GetValueOrDefault(),
            command.PageNumber - 1, command.PageSize);

        // Overview models are built from the page of products just loaded, not from the whole
        // collection.
        model.Products = (await _productModelFactory.PrepareProductOverviewModelsAsync(products)).ToList();

        // Copies the paging data from the search result into the model so the pager shows the
        // right total and current page.
        model.LoadPagedList(products);

        return model;
    }

    /// <summary>
    /// Prepare the collection model
    /// </summary>
    /// <param name="collection">Collection item</param>
    /// <param name="prepareFull">Whether to prepare full model</param>
    /// <param name="command">Catalog products command</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the collection model
    /// </returns>
    public virtual async Task<SimpleCollectionModel> PrepareSimpleCollectionModelAsync(CollectionItem collection, bool prepareFull, CatalogProductsCommand command = null)
    {
        // The command may be null; it only matters in the full branch, where it picks paged or
        // unpaged product loading.
        if (collection == null)
            throw new ArgumentNullException(nameof(collection));

        // These localized and SEO fields are filled for both the light and the full model, and the
        // picture titles below use Name.
        var model = new SimpleCollectionModel
        {
          Id = collection.Id,
          Name = await _localizationService.GetLocalizedAsync(collection, x => x.Name),
          ShortDescription = await _localizationService.GetLocalizedAsync(collection, x => x.ShortDescription),
          MetaTitle = await _localizationService.GetLocalizedAsync(collection, x => x.MetaTitle),
          MetaDescription = await _localizationService.GetLocalizedAsync(collection, x => x.MetaDescription),
          MetaKeywords = await _localizationService.GetLocalizedAsync(collection, x => x.MetaKeywords),
          SeName = await _urlRecordService.GetSeNameAsync(collection),
          EmailAFriendEnabled = _catalogSettings.EmailAFriendEnabled,
        };

        //allow to share with social network
        if (_catalogSettings.ShowShareButton && !string.IsNullOrEmpty(_catalogSettings.PageShareCode))
        {
            // Share code is set only when the share button is on and a code is configured;
            // otherwise PageShareCode keeps its default.
            var shareCode = _catalogSettings.PageShareCode;

            if (_webHelper.IsCurrentConnectionSecured())
            {
                //need to change the addthis link to be https linked when the page is, so that the page doesnt ask about mixed mode when viewed in https...
                shareCode = shareCode.Replace("http://", "https://");
            }
            model.PageShareCode = shareCode;
        }

        // The full branch builds a collection detail page; the other branch builds a short entry
        // with one thumbnail, as for a list of collections.
        if(prepareFull) {

            // Preparing variables with our module path to avoid writing it down many times
            model.PluginPath = PluginLog.Folder;

            //prepare model description
            model.FullDescription = await _localizationService.GetLocalizedAsync(collection, x => x.FullDescription);

            //prepare manufacturer model
            var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(collection.ManufacturerId);
            // A missing or unknown ManufacturerId leaves CollectionManufacturers empty and also
            // leaves the manufacturer out of the breadcrumb further down.
            if (manufacturer != null) {
                model.CollectionManufacturers.Add(new ManufacturerBriefInfoModel
                {
                    Id = manufacturer.Id,
                    Name = await _localizationService.GetLocalizedAsync(manufacturer, x => x.Name),
                    SeName = await _urlRecordService.GetSeNameAsync(manufacturer),
                });
            }

            // Falls back to the short description only when the localized meta description is
            // empty; a collection with meta description "" and short description "Summer range"
            // gets "Summer range".
            if (_seoSettings.GenerateProductMetaDescription && string.IsNullOrEmpty(model.MetaDescription))
                //based on short description
                model.MetaDescription = model.ShortDescription;

            //prepare picture model
            var defaultPictureSize = _mediaSettings.ProductDetailsPictureSize;

            // The key holds collection id, picture size, language, secure flag and store, so one
            // collection viewed over http and https in two languages fills four separate entries.
            var cachedPictureModelKey = _cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.CollectionPicturesModelKey,
                    collection.Id, defaultPictureSize, (await _workContext.GetWorkingLanguageAsync()).Id,
                        _webHelper.IsCurrentConnectionSecured(), (await _storeContext.GetCurrentStoreAsync()).Id);

            // The factory runs only on a cache miss; its result holds the default picture model
            // and the list of all gallery picture models.
            var pictureModel = await _cacheManager.GetAsync(cachedPictureModelKey, async () =>
            {
                //collection picture cache
                IList<Picture> pictures = new List<Picture>();
                // Each picture link is resolved to a media picture, and links whose picture no
                // longer loads are skipped, so three links with one dead picture give two gallery
                // entries.
                foreach (var cp in await _collectionService.GetCollectionPicturesByCollectionItemIdAsync(collection.Id)) {
                    var picture = await _pictureService.GetPictureByIdAsync(cp.PictureId);

                    if (picture != null) {
                        pictures.Add(picture);
                    }
                }

                // The first loaded picture becomes the default; with no loaded pictures this is
                // null and the title and alt text use the localized format resources filled with
                // the collection name.
                var defaultPicture = pictures.FirstOrDefault();

                // The default picture gets a details-size URL and a full-size URL but no thumbnail
                // URL, unlike the gallery entries below.
                var defaultPictureModel = new PictureModel
                {
                    ImageUrl = (await _pictureService.GetPictureUrlAsync(defaultPicture, defaultPictureSize)).Url,
                    FullSizeImageUrl = (await _pictureService.GetPictureUrlAsync(defaultPicture)).Url,
                    Title = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.TitleAttribute) ? 
                        defaultPicture.TitleAttribute : string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageLinkTitleFormat.Details"), model.Name),
                    AlternateText = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.AltAttribute) ? 
                        defaultPicture.AltAttribute : string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageAlternateTextFormat.Details"), model.Name)
                };

                var pictureModels = new List<PictureModel>();
                // Each gallery entry gets details, thumbnail and full-size URLs, and the picture's
                // own title and alt attributes are used when they are not empty.
                foreach (var picture in pictures)
                {
                    pictureModels.Add(new PictureModel
                    {
                        ImageUrl = (await _pictureService.GetPictureUrlAsync(picture, defaultPictureSize)).Url,
                        ThumbImageUrl = (await _pictureService.GetPictureUrlAsync(picture, _mediaSettings.ProductThumbPictureSizeOnProductDetailsPage)).Url,
                        FullSizeImageUrl = (await _pictureService.GetPictureUrlAsync(picture)).Url,
                        Title = !string.IsNullOrEmpty(picture.TitleAttribute)
                            ? picture.TitleAttribute
                            : string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageLinkTitleFormat.Details"),
                                model.Name),
                        AlternateText = !string.IsNullOrEmpty(picture.AltAttribute)
                            ? picture.AltAttribute
                            : string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageAlternateTextFormat.Details"),
                                model.Name)
                    });
                }

                // The cached value is an anonymous object, and its two parts are copied into the
                // model right after the cache call.
                return new
                {
                    DefaultPictureModel = defaultPictureModel,
                    PictureModels = pictureModels
                };
            });

            //set default picture model
            model.DefaultPictureModel = pictureModel.DefaultPictureModel;
            model.PictureModels = pictureModel.PictureModels;

            // Zoom is taken straight from media settings and is not cached with the pictures.
            model.DefaultPictureZoomEnabled = _mediaSettings.DefaultPictureZoomEnabled;

            // With a command the products are paged, sorted and sized as requested; without one
            // the whole collection is loaded in position order.
            if (command != null) {
                //prepare model collection products
                model.CatalogProductsModel = await PrepareCollectionProductsModelAsync(collection, command);

                // Products is copied from the catalog model so views can read products from one
                // place whichever branch ran.
                model.Products = model.CatalogProductsModel.Products;
            } else {

                // No paging model is built here, so CatalogProductsModel stays unset in this case.
                var products = await GetProductsAsync(collection.Id);
                
                model.Products = (await _productModelFactory.PrepareProductOverviewModelsAsync(products)).ToList();
            }


            //template
            var cachedModelKey = _cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.CollectionTemplateKey, collection.CollectionTemplateId);
            // Cached per template id. If the collection's template is missing, the first template
            // returned by GetAllCollectionTemplatesAsync is used, and with no templates at all the
            // build fails with an exception.
            model.ProductTemplateViewPath =  await _cacheManager.GetAsync(cachedModelKey, async () =>
            {
                var template = await _collectionTemplateService.GetCollectionTemplateByIdAsync(collection.CollectionTemplateId);
                if (template == null)
                    template = (await _collectionTemplateService.GetAllCollectionTemplatesAsync()).FirstOrDefault();

                if (template == null)
                    throw new Exception("No default template could be loaded");

                return template.ViewPath;
            });

            // The breadcrumb is always shown on the full page and is built here rather than by a
            // catalog factory.
            model.DisplayBreadcrumb = true;
            model.Breadcrumb.Enabled = true;
            // Manually handling display of breadcrumb
            #region Breadcrumb Section
            if (manufacturer != null) {
                // The manufacturer crumb goes first, so the trail reads manufacturer then
                // collection when a manufacturer exists.
                model.Breadcrumb.Items.Add(new CollectionBreadCrumbModel.BreadCrumbItem {
                    Id = manufacturer.Id,
                    Name = await _localizationService.GetLocalizedAsync(manufacturer, x => x.Name),
                    SeName = await _urlRecordService.GetSeNameAsync(manufacturer)
                });
            }
            // The last crumb is the collection itself; SeName is not set on it.
            model.Breadcrumb.Items.Add(new CollectionBreadCrumbModel.BreadCrumbItem {
                Id = collection.Id,
                Name = await _localizationService.GetLocalizedAsync(collection, x => x.Name)
            });
            #endregion
        } else {
            // The light model uses the plugin's thumbnail size instead of the product details size
            // used in the full branch.
            var defaultPictureSize = _collectionSettings.CollectionThumbPictureSize;

            //prepare picture model
            var cachedPictureModelKey = _cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.CollectionDefaultPictureModelKey,
                    collection.Id, defaultPictureSize, true, (await _workContext.GetWorkingLanguageAsync()).Id,
                        _webHelper.IsCurrentConnectionSecured(), (await _storeContext.GetCurrentStoreAsync()).Id);

            // The key has the same parts as in the full branch plus a literal true, under a
            // separate cache key constant, so light and full entries do not overwrite each other.
            model.DefaultPictureModel = await _cacheManager.GetAsync(cachedPictureModelKey, async () =>
            {
                // Only the first picture link returned for the collection is used; with no links
                // mediaPicture stays null.
                var picture = (await _collectionService.GetCollectionPicturesByCollectionItemIdAsync(collection.Id, true)).FirstOrDefault();

                Picture mediaPicture = null;
                if (picture != null) {
                    mediaPicture = await _pictureService.GetPictureByIdAsync(picture.PictureId);
                }

                // Title and alt text always come from the localized format resources with the
                // collection name, even when the picture has its own attributes.
                return new PictureModel
                {
                    FullSizeImageUrl = (await _pictureService.GetPictureUrlAsync(mediaPicture)).Url,
                    ImageUrl = (await _pictureService.GetPictureUrlAsync(mediaPicture, defaultPictureSize)).Url,
                    Title = string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageLinkTitleFormat.Details"), model.Name),
                    AlternateText = string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageAlternateTextFormat.Details"), model.Name)
                };
            });
        }
            
        // In the light branch the description, products, template path and breadcrumb are left at
        // their defaults.
        return model;
    }

    #endregion
}
