// Stand-in of nopCommerce's Nop.Web and its admin area: store and admin models, model factories, base controllers, mapping: written from the plugin's calls.
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Catalog;
using Nop.Web.Models.Media;

namespace Nop.Web.Models.Media
{
    public record PictureModel : BaseNopModel
    {
        public string ImageUrl { get; set; }
        public string ThumbImageUrl { get; set; }
        public string FullSizeImageUrl { get; set; }
        public string Title { get; set; }
        public string AlternateText { get; set; }
    }
}

namespace Nop.Web.Models.Catalog
{
    public record ManufacturerBriefInfoModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string SeName { get; set; }
        public bool IsActive { get; set; }
    }

    public record ManufacturerModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public record ProductDetailsModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string Sku { get; set; }
    }

    public record ProductOverviewModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string SeName { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public PictureModel DefaultPictureModel { get; set; } = new();
    }

    public record CatalogProductsCommand : BasePageableModel
    {
        public int? OrderBy { get; set; }
        public string ViewMode { get; set; }
    }

    public record CatalogProductsModel : BasePageableModel
    {
        public bool UseAjaxLoading { get; set; }
        public bool AllowProductSorting { get; set; }
        public IList<SelectListItem> AvailableSortOptions { get; set; } = new List<SelectListItem>();
        public bool AllowProductViewModeChanging { get; set; }
        public IList<SelectListItem> AvailableViewModes { get; set; } = new List<SelectListItem>();
        public bool AllowCustomersToSelectPageSize { get; set; }
        public IList<SelectListItem> PageSizeOptions { get; set; } = new List<SelectListItem>();
        public string ViewMode { get; set; }
        public IList<ProductOverviewModel> Products { get; set; } = new List<ProductOverviewModel>();
    }
}

namespace Nop.Web.Factories
{
    public interface IProductModelFactory
    {
        Task<IEnumerable<ProductOverviewModel>> PrepareProductOverviewModelsAsync(IEnumerable<Product> products);
    }

    public class ProductModelFactory : IProductModelFactory
    {
        private readonly ILocalizationService _localizationService;
        private readonly IPictureService _pictureService;
        private readonly IUrlRecordService _urlRecordService;
        private readonly Data.IRepository<ProductPicture> _productPictureRepository;

        public ProductModelFactory(ILocalizationService localizationService, IPictureService pictureService, IUrlRecordService urlRecordService,
            Data.IRepository<ProductPicture> productPictureRepository)
        {
            _localizationService = localizationService;
            _pictureService = pictureService;
            _urlRecordService = urlRecordService;
            _productPictureRepository = productPictureRepository;
        }

        /// <summary>
        /// Price is the raw stored price with no tax, discount or currency applied, and the
        /// thumbnail size is fixed at 415, unlike nopCommerce's factory, which builds a price model
        /// and takes the size from media settings.
        /// </summary>
        public virtual async Task<IEnumerable<ProductOverviewModel>> PrepareProductOverviewModelsAsync(IEnumerable<Product> products)
        {
            var models = new List<ProductOverviewModel>();
            foreach (var product in products)
            {
                var productPicture = await _productPictureRepository.Table.Where(pp => pp.ProductId == product.Id).OrderBy(pp => pp.DisplayOrder).FirstOrDefaultAsync();
                var picture = productPicture == null ? null : await _pictureService.GetPictureByIdAsync(productPicture.PictureId);
                var name = await _localizationService.GetLocalizedAsync(product, p => p.Name);
                models.Add(new ProductOverviewModel
                {
                    Id = product.Id,
                    Name = name,
                    ShortDescription = await _localizationService.GetLocalizedAsync(product, p => p.ShortDescription),
                    SeName = await _urlRecordService.GetSeNameAsync(product),
                    Sku = product.Sku,
                    Price = product.Price,
                    DefaultPictureModel = new PictureModel { ImageUrl = (await _pictureService.GetPictureUrlAsync(picture, 415)).Url, Title = name, AlternateText = name }
                });
            }
            return models;
        }
    }

    public interface ICatalogModelFactory
    {
        Task PrepareSortingOptionsAsync(CatalogProductsModel pagingFilteringModel, CatalogProductsCommand command);
        Task PrepareViewModesAsync(CatalogProductsModel pagingFilteringModel, CatalogProductsCommand command);
        Task PreparePageSizeOptionsAsync(CatalogProductsModel pagingFilteringModel, CatalogProductsCommand command,
            bool allowCustomersToSelectPageSize, string pageSizeOptions, int fixedPageSize);
    }

    public class CatalogModelFactory : ICatalogModelFactory
    {
        private readonly ILocalizationService _localizationService;
        private readonly CatalogSettings _catalogSettings;

        public CatalogModelFactory(ILocalizationService localizationService, CatalogSettings catalogSettings)
        {
            _localizationService = localizationService;
            _catalogSettings = catalogSettings;
        }

        public virtual async Task PrepareSortingOptionsAsync(CatalogProductsModel pagingFilteringModel, CatalogProductsCommand command)
        {
            pagingFilteringModel.AllowProductSorting = true;
            command.OrderBy ??= (int)ProductSortingEnum.Position;
            foreach (var option in Enum.GetValues<ProductSortingEnum>())
                pagingFilteringModel.AvailableSortOptions.Add(new SelectListItem
                {
                    Text = await _localizationService.GetResourceAsync($"Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.{option}"),
                    Value = ((int)option).ToString(),
                    Selected = (int)option == command.OrderBy
                });
        }

        /// <summary>
        /// The view mode switch is always allowed here, where nopCommerce turns it on only when the
        /// catalog setting permits it.
        /// </summary>
        public virtual async Task PrepareViewModesAsync(CatalogProductsModel pagingFilteringModel, CatalogProductsCommand command)
        {
            pagingFilteringModel.AllowProductViewModeChanging = true;
            var viewMode = !string.IsNullOrEmpty(command.ViewMode) ? command.ViewMode : _catalogSettings.DefaultViewMode;
            pagingFilteringModel.ViewMode = viewMode;
            foreach (var mode in new[] { "grid", "list" })
                pagingFilteringModel.AvailableViewModes.Add(new SelectListItem
                {
                    Text = await _localizationService.GetResourceAsync($"Catalog.ViewMode.{mode}"),
                    Value = mode,
                    Selected = viewMode == mode
                });
        }

        public virtual Task PreparePageSizeOptionsAsync(CatalogProductsModel pagingFilteringModel, CatalogProductsCommand command,
            bool allowCustomersToSelectPageSize, string pageSizeOptions, int fixedPageSize)
        {
            if (command.PageNumber <= 0)
                command.PageNumber = 1;

            pagingFilteringModel.AllowCustomersToSelectPageSize = false;
            var sizes = (pageSizeOptions ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(size => int.TryParse(size, out var value) ? value : 0).Where(size => size > 0).ToList();

            if (allowCustomersToSelectPageSize && sizes.Any())
            {
                if (command.PageSize <= 0 || !sizes.Contains(command.PageSize))
                    command.PageSize = sizes.First();

                pagingFilteringModel.AllowCustomersToSelectPageSize = true;
                foreach (var size in sizes)
                    pagingFilteringModel.PageSizeOptions.Add(new SelectListItem { Text = size.ToString(), Value = size.ToString(), Selected = size == command.PageSize });
            }
            else
                command.PageSize = fixedPageSize;

            if (command.PageSize <= 0)
                command.PageSize = fixedPageSize;

            return Task.CompletedTask;
        }
    }
}

namespace Nop.Web.Controllers
{
    public abstract class BasePublicController : BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.Admin)]
    [AuthorizeAdmin]
    public abstract class BaseAdminController : BaseController
    {
    }

    /// <summary>Admin pages need the AccessAdminPanel permission; others are sent to sign in</summary>
    public class AuthorizeAdminAttribute : Attribute, IAsyncAuthorizationFilter
    {
        /// <summary>
        /// A denied request is sent to a fixed /login path with the escaped return URL;
        /// nopCommerce's filter answers a denied request with a challenge result instead.
        /// </summary>
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (!await EngineContext.Current.Resolve<IPermissionService>().AuthorizeAsync(StandardPermissionProvider.AccessAdminPanel))
                context.Result = new RedirectResult("/login?returnUrl=" + Uri.EscapeDataString(context.HttpContext.Request.Path + context.HttpContext.Request.QueryString));
        }
    }
}

namespace Nop.Web.Framework.Factories
{
    public interface ILocalizedModelFactory
    {
        Task<IList<T>> PrepareLocalizedModelsAsync<T>(Func<T, int, Task> configure = null) where T : ILocalizedLocaleModel;
    }

    public class LocalizedModelFactory : ILocalizedModelFactory
    {
        private readonly ILanguageService _languageService;

        public LocalizedModelFactory(ILanguageService languageService)
        {
            _languageService = languageService;
        }

        public virtual async Task<IList<T>> PrepareLocalizedModelsAsync<T>(Func<T, int, Task> configure = null) where T : ILocalizedLocaleModel
        {
            var models = new List<T>();
            foreach (var language in await _languageService.GetAllLanguagesAsync(true))
            {
                var model = Activator.CreateInstance<T>();
                model.LanguageId = language.Id;
                if (configure != null)
                    await configure(model, language.Id);
                models.Add(model);
            }
            return models;
        }
    }

    public interface IAclSupportedModelFactory
    {
        Task PrepareModelCustomerRolesAsync<TModel, TEntity>(TModel model, TEntity entity, bool ignoreAclMappings)
            where TModel : IAclSupportedModel where TEntity : BaseEntity, IAclSupported;
    }

    public class AclSupportedModelFactory : IAclSupportedModelFactory
    {
        private readonly IAclService _aclService;
        private readonly ICustomerService _customerService;

        public AclSupportedModelFactory(IAclService aclService, ICustomerService customerService)
        {
            _aclService = aclService;
            _customerService = customerService;
        }

        public virtual async Task PrepareModelCustomerRolesAsync<TModel, TEntity>(TModel model, TEntity entity, bool ignoreAclMappings)
            where TModel : IAclSupportedModel where TEntity : BaseEntity, IAclSupported
        {
            if (!ignoreAclMappings && entity != null)
                model.SelectedCustomerRoleIds = (await _aclService.GetCustomerRoleIdsWithAccessAsync(entity)).ToList();

            foreach (var role in await _customerService.GetAllCustomerRolesAsync(true))
                model.AvailableCustomerRoles.Add(new SelectListItem
                {
                    Text = role.Name, Value = role.Id.ToString(), Selected = model.SelectedCustomerRoleIds.Contains(role.Id)
                });
        }
    }

    public interface IStoreMappingSupportedModelFactory
    {
        Task PrepareModelStoresAsync<TModel, TEntity>(TModel model, TEntity entity, bool ignoreStoreMappings)
            where TModel : IStoreMappingSupportedModel where TEntity : BaseEntity, IStoreMappingSupported;
    }

    public class StoreMappingSupportedModelFactory : IStoreMappingSupportedModelFactory
    {
        private readonly IStoreMappingService _storeMappingService;
        private readonly IStoreService _storeService;

        public StoreMappingSupportedModelFactory(IStoreMappingService storeMappingService, IStoreService storeService)
        {
            _storeMappingService = storeMappingService;
            _storeService = storeService;
        }

        public virtual async Task PrepareModelStoresAsync<TModel, TEntity>(TModel model, TEntity entity, bool ignoreStoreMappings)
            where TModel : IStoreMappingSupportedModel where TEntity : BaseEntity, IStoreMappingSupported
        {
            if (!ignoreStoreMappings && entity != null)
                model.SelectedStoreIds = (await _storeMappingService.GetStoresIdsWithAccessAsync(entity)).ToList();

            foreach (var store in await _storeService.GetAllStoresAsync())
                model.AvailableStores.Add(new SelectListItem
                {
                    Text = store.Name, Value = store.Id.ToString(), Selected = model.SelectedStoreIds.Contains(store.Id)
                });
        }
    }
}

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    public record AddProductToCategorySearchModel : BaseSearchModel
    {
        public string SearchProductName { get; set; }
        public int SearchManufacturerId { get; set; }
        public int SearchVendorId { get; set; }
        public IList<SelectListItem> AvailableManufacturers { get; set; } = new List<SelectListItem>();
        public IList<SelectListItem> AvailableVendors { get; set; } = new List<SelectListItem>();
    }

    public record AddProductToCategoryModel : BaseNopModel
    {
        public int[] SelectedProductIds { get; set; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Factories
{
    public interface IBaseAdminModelFactory
    {
        Task PrepareStoresAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
        Task PrepareManufacturersAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
        Task PrepareVendorsAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
    }

    public class BaseAdminModelFactory : IBaseAdminModelFactory
    {
        private readonly ILocalizationService _localizationService;
        private readonly IManufacturerService _manufacturerService;
        private readonly IStoreService _storeService;
        private readonly Data.IRepository<Core.Domain.Vendors.Vendor> _vendorRepository;

        public BaseAdminModelFactory(ILocalizationService localizationService, IManufacturerService manufacturerService, IStoreService storeService,
            Data.IRepository<Core.Domain.Vendors.Vendor> vendorRepository)
        {
            _localizationService = localizationService;
            _manufacturerService = manufacturerService;
            _storeService = storeService;
            _vendorRepository = vendorRepository;
        }

        private async Task PrepareAsync(IList<SelectListItem> items, IEnumerable<(int Id, string Name)> entries, bool withSpecialDefaultItem, string defaultItemText)
        {
            ArgumentNullException.ThrowIfNull(items);
            if (withSpecialDefaultItem)
                items.Add(new SelectListItem { Text = defaultItemText ?? await _localizationService.GetResourceAsync("Admin.Common.All"), Value = "0" });
            foreach (var (id, name) in entries)
                items.Add(new SelectListItem { Text = name, Value = id.ToString() });
        }

        public virtual async Task PrepareStoresAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null) =>
            await PrepareAsync(items, (await _storeService.GetAllStoresAsync()).Select(s => (s.Id, s.Name)), withSpecialDefaultItem, defaultItemText);

        public virtual async Task PrepareManufacturersAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null) =>
            await PrepareAsync(items, (await _manufacturerService.GetAllManufacturersAsync(true)).Select(m => (m.Id, m.Name)), withSpecialDefaultItem, defaultItemText);

        public virtual async Task PrepareVendorsAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null) =>
            await PrepareAsync(items, (await _vendorRepository.Table.Where(v => !v.Deleted).OrderBy(v => v.Name).ToListAsync()).Select(v => (v.Id, v.Name)),
                withSpecialDefaultItem, defaultItemText);
    }

    public interface ICategoryModelFactory
    {
        Task<Models.Catalog.AddProductToCategorySearchModel> PrepareAddProductToCategorySearchModelAsync(Models.Catalog.AddProductToCategorySearchModel searchModel);
    }

    public class CategoryModelFactory : ICategoryModelFactory
    {
        private readonly IBaseAdminModelFactory _baseAdminModelFactory;

        public CategoryModelFactory(IBaseAdminModelFactory baseAdminModelFactory)
        {
            _baseAdminModelFactory = baseAdminModelFactory;
        }

        public virtual async Task<Models.Catalog.AddProductToCategorySearchModel> PrepareAddProductToCategorySearchModelAsync(Models.Catalog.AddProductToCategorySearchModel searchModel)
        {
            ArgumentNullException.ThrowIfNull(searchModel);
            await _baseAdminModelFactory.PrepareManufacturersAsync(searchModel.AvailableManufacturers);
            await _baseAdminModelFactory.PrepareVendorsAsync(searchModel.AvailableVendors);
            searchModel.SetGridPageSize();
            return searchModel;
        }
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    /// <summary>Copies same-named, same-typed properties between entities, settings and models</summary>
    public static class MappingExtensions
    {
        /// <summary>
        /// Unlike nopCommerce's AutoMapper profiles, nothing is ignored or converted: every
        /// writable destination property with a readable, same-named, same-typed source property is
        /// overwritten, and pairs whose types differ are skipped silently.
        /// </summary>
        private static TDestination Map<TDestination>(object source, TDestination destination)
        {
            foreach (var target in typeof(TDestination).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                var property = source.GetType().GetProperty(target.Name, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.CanRead && property.PropertyType == target.PropertyType && property.GetIndexParameters().Length == 0)
                    target.SetValue(destination, property.GetValue(source));
            }
            return destination;
        }

        public static TModel ToModel<TModel>(this BaseEntity entity) where TModel : BaseNopEntityModel =>
            Map(entity, Activator.CreateInstance<TModel>());

        public static TEntity ToEntity<TEntity>(this BaseNopEntityModel model) where TEntity : BaseEntity =>
            Map(model, Activator.CreateInstance<TEntity>());

        public static TEntity ToEntity<TEntity, TModel>(this TModel model, TEntity entity) where TEntity : BaseEntity where TModel : BaseNopEntityModel =>
            Map(model, entity);

        public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : BaseNopModel, ISettingsModel =>
            Map(settings, Activator.CreateInstance<TModel>());

        public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings) where TSettings : class, ISettings where TModel : BaseNopModel, ISettingsModel =>
            Map(model, settings);
    }
}
