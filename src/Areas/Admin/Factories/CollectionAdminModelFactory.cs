/*
 * Builds the admin view models for the collection plugin: list filters, paged grids of collection
 * items, their products and pictures, the edit form of one item, tab listings tied to a product or
 * manufacturer, and the add-collection form. Each grid method gets a paged list from the
 * collection service and passes it to PrepareToGridAsync along with a projection that maps each
 * entity to a row model. That projection loads related manufacturers, products or pictures one row
 * at a time. Dropdowns are filled through the base admin model factory, localized fields through
 * the localized model factory, and debug logging depends on a settings flag read once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Factories;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Nop.Services.Seo;
using Nop.Services.Catalog;
using Nop.Services.Helpers;
using Nop.Web.Framework.Extensions;
using Nop.Services.Media;
using Nop.Services.Localization;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.SimpleCollection.Areas.Admin.Factories;

/// <summary>
/// Represents the simple collection model factory implementation
/// </summary>
public class CollectionAdminModelFactory : ICollectionAdminModelFactory
{
	#region Fields

	private readonly IBaseAdminModelFactory _baseAdminModelFactory;
	private readonly ICollectionService _collectionService;
	private readonly ICollectionTemplateService _collectionTemplateService;
	private readonly IDateTimeHelper _dateTimeHelper;
	private readonly ILocalizationService _localizationService;
	private readonly ILocalizedModelFactory _localizedModelFactory;
	private readonly IAclSupportedModelFactory _aclSupportedModelFactory;
	private readonly IStoreMappingSupportedModelFactory _storeMappingSupportedModelFactory;
	private readonly IManufacturerService _manufacturerService;
	private readonly IPictureService _pictureService;
	private readonly IProductService _productService;
	private readonly IUrlRecordService _urlRecordService;
	private readonly IWorkContext _workContext;
	private readonly CatalogSettings _catalogSettings;
	private readonly CollectionSettings _collectionSettings;
    private readonly Logger.ZENDATRALogger _logger;
    /// <summary>
    /// Copy of CollectionSettings.showDebugInfo taken at construction; LogDebugMessageAsync checks
    /// this copy rather than the settings object.
    /// </summary>
    private bool _showInfo = false;
	#endregion

	#region Ctor

	public CollectionAdminModelFactory(
		IBaseAdminModelFactory baseAdminModelFactory,
		ILocalizedModelFactory localizedModelFactory,
		IAclSupportedModelFactory aclSupportedModelFactory,
		IStoreMappingSupportedModelFactory storeMappingSupportedModelFactory,
		ICollectionService collectionService,
		IPictureService pictureService,
		ICollectionTemplateService collectionTemplateService,
		IUrlRecordService urlRecordService,
		IProductService productService,
		IManufacturerService manufacturerService,
		ILocalizationService localizationService,
		IDateTimeHelper dateTimeHelper,
		IWorkContext workContext,
		CatalogSettings catalogSettings,
		CollectionSettings collectionSettings,
        Logger.ZENDATRALogger zendatraLogger
        )
	{
		_baseAdminModelFactory = baseAdminModelFactory;
		_localizedModelFactory = localizedModelFactory;
		_aclSupportedModelFactory = aclSupportedModelFactory;
		_storeMappingSupportedModelFactory = storeMappingSupportedModelFactory;
		_collectionService = collectionService;
		_pictureService = pictureService;
		_collectionTemplateService = collectionTemplateService;
		_urlRecordService = urlRecordService;
		_productService = productService;
		_manufacturerService = manufacturerService;
		_localizationService = localizationService;
		_dateTimeHelper = dateTimeHelper;
		_workContext = workContext;
		_catalogSettings = catalogSettings;
		_collectionSettings = collectionSettings;
		// Must run after _collectionSettings is assigned just above, because it reads from that
		// field.
		_showInfo = _collectionSettings.showDebugInfo;
        _logger = zendatraLogger;
	}

    #endregion

	#region Utilities

	/// <summary>
	/// Sends the message to the logger only when debug info was enabled at construction; otherwise
	/// the returned task finishes without logging.
	/// </summary>
	private async Task LogDebugMessageAsync(string message)
	{
		if (_showInfo)
			await _logger.LogMessageAsync(message);
	}

	#endregion

    #region Collections

    /// <summary>
    /// Ties a nested search model to an existing item so its sub-grid queries by the item's Id and
    /// uses the default grid page size. Both arguments are required and a null throws
    /// ArgumentNullException.
    /// </summary>
    protected virtual void PrepareCollectionSearchModel(CollectionSearchModel searchModel, CollectionItem collectionItem)
	{
		if (searchModel == null)
			throw new ArgumentNullException(nameof(searchModel));

		if (collectionItem == null)
			throw new ArgumentNullException(nameof(collectionItem));

		searchModel.CollectionItemId = collectionItem.Id;
		searchModel.SetGridPageSize();
	}

	/// <summary>
	/// Fills the filter controls of the collection list page: grid page size, then stores,
	/// manufacturers and vendors from the base factory, then three published options.
	/// </summary>
	public virtual async Task<CollectionSearchModel> PrepareCollectionSearchModelAsync(CollectionSearchModel searchModel)
	{
		if (searchModel == null)
			throw new ArgumentNullException(nameof(searchModel));

		searchModel.SetGridPageSize();

		await _baseAdminModelFactory.PrepareStoresAsync(searchModel.AvailableStores);
		await _baseAdminModelFactory.PrepareManufacturersAsync(searchModel.AvailableManufacturers);
		await _baseAdminModelFactory.PrepareVendorsAsync(searchModel.AvailableVendors);

		// The store dropdown is hidden when catalog settings ignore store limitations or when the
		// store list offers no real choice.
		searchModel.HideStoresList = _catalogSettings.IgnoreStoreLimitations || searchModel.AvailableStores.SelectionIsNotPossible();

		// Option values are the strings "0", "1" and "2", with labels taken from localized
		// resources; the selected value comes back as SearchPublishedId.
		searchModel.AvailablePublishedOptions.Add(new SelectListItem
		{
			Value = "0",
			Text = await _localizationService.GetResourceAsync("Admin.Catalog.Products.List.SearchPublished.All")
		});
		searchModel.AvailablePublishedOptions.Add(new SelectListItem
		{
			Value = "1",
			Text = await _localizationService.GetResourceAsync("Admin.Catalog.Products.List.SearchPublished.PublishedOnly")
		});
		searchModel.AvailablePublishedOptions.Add(new SelectListItem
		{
			Value = "2",
			Text = await _localizationService.GetResourceAsync("Admin.Catalog.Products.List.SearchPublished.UnpublishedOnly")
		});
		return searchModel;
	}

	public virtual async Task<CollectionListModel> PrepareCollectionListModelAsync(CollectionSearchModel searchModel)
	{
		if (searchModel == null)
			throw new ArgumentNullException(nameof(searchModel));

		// Turns the selected published filter into a tri-state value. True when SearchPublishedId
		// equals CollectionNavigationEnum.Active, false when it equals NonActive, and null (no
		// published filter) for any other id.
		bool? searchPublishedValue = null;
		if (searchModel.SearchPublishedId == (int)CollectionNavigationEnum.Active)
			searchPublishedValue = true;
		else if (searchModel.SearchPublishedId == (int)CollectionNavigationEnum.NonActive)
			searchPublishedValue = false;

		// The grid's Page is 1-based while the service takes a 0-based index, so page 1 becomes
		// pageIndex 0. showHidden is true so the admin grid also lists hidden items.
		var collectionItems = await _collectionService.SearchCollectionsAsync(searchModel.SearchCollectionName,
			manufacturerId: searchModel.SearchManufacturerId,
			storeId: searchModel.SearchStoreId,
			vendorId: searchModel.SearchVendorId,
			pageIndex: searchModel.Page - 1,
			pageSize: searchModel.PageSize,
			showHidden: true,
			overridePublished: searchPublishedValue);

		// PrepareToGridAsync gets the paged list, which supplies the paging totals, and a delegate
		// whose SelectAwait projection builds each row asynchronously.
		return await new CollectionListModel().PrepareToGridAsync(searchModel, collectionItems, () =>
		{
			return collectionItems.SelectAwait(async x =>
			{
				//fill in model values from the entity
                CollectionItemModel simpleCollectionModel = x.ToModel<CollectionItemModel>();

                // One manufacturer lookup per row; if none is found, ManufacturerName keeps
                // whatever the mapping gave it.
                Manufacturer manufacturer = await _manufacturerService.GetManufacturerByIdAsync(x.ManufacturerId);
                if (manufacturer != null)
                    simpleCollectionModel.ManufacturerName = manufacturer.Name;
                // Rows are returned with an empty FullDescription whatever text the entity holds.
                simpleCollectionModel.FullDescription = "";
                // Uses the first picture record returned for the item. When the item has no record
                // or the picture is not found, picture stays null and GetPictureUrlAsync is still
                // called with that null and a target size of 75.
                CollectionPicture collectionPicture = (await _collectionService.GetCollectionPicturesByCollectionItemIdAsync(x.Id, true)).FirstOrDefault();
                Picture picture = null;
                if (collectionPicture != null)
                    picture = await _pictureService.GetPictureByIdAsync(collectionPicture.PictureId);
                var pictureUrl = await _pictureService.GetPictureUrlAsync(picture, 75);
                simpleCollectionModel.PictureThumbnailUrl = pictureUrl.Url;
                return simpleCollectionModel;
            });
		});
	}
	/// <summary>
	/// Prepare simpleCollection item model
	/// </summary>
	/// <param name="model"></param>
	/// <param name="collectionItem"></param>
	/// <param name="excludeProperties"></param>
	/// <returns></returns>
	public virtual async Task<CollectionItemModel> PrepareCollectionItemModelAsync(CollectionItemModel model, CollectionItem collectionItem, bool excludeProperties)
	{
		// Stays null when there is no entity, so PrepareLocalizedModelsAsync then builds locale
		// entries without values from any item.
		Func<CollectionItemLocalizedModel, int, Task> localizedModelConfiguration = null;

		// A model passed in by the caller is used as given. Otherwise it is mapped from the
		// entity, or created empty when the entity is null too.
		if (model == null)
			model = collectionItem == null ?
				new CollectionItemModel() :
                collectionItem.ToModel<CollectionItemModel>();

        //standard properties - excludeProperties = false when entering
        if (!excludeProperties)
		{
			if (collectionItem != null)
			{
				PrepareCollectionSearchModel(model.CollectionSearchModel, collectionItem);
				// Stored timestamps are UTC and are converted to the current user's time zone for
				// display.
				model.CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(collectionItem.CreatedOnUtc, DateTimeKind.Utc);
				model.UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(collectionItem.UpdatedOnUtc, DateTimeKind.Utc);

				//define localized model configuration action
				localizedModelConfiguration = async (locale, languageId) =>
				{
					// The two false arguments ask nopCommerce for the value stored for this
					// language only, with no fallback to the default value, so empty locale fields
					// stay empty in the form.
					locale.Name = await _localizationService.GetLocalizedAsync(collectionItem, cmi => cmi.Name, languageId, false, false);
					locale.ShortDescription = await _localizationService.GetLocalizedAsync(collectionItem, cmi => cmi.ShortDescription, languageId, false, false);
					locale.FullDescription = await _localizationService.GetLocalizedAsync(collectionItem, cmi => cmi.FullDescription, languageId, false, false);
					locale.MetaKeywords = await _localizationService.GetLocalizedAsync(collectionItem, cmi => cmi.MetaKeywords, languageId, false, false);
					locale.MetaDescription = await _localizationService.GetLocalizedAsync(collectionItem, cmi => cmi.MetaDescription, languageId, false, false);
					locale.MetaTitle = await _localizationService.GetLocalizedAsync(collectionItem, cmi => cmi.MetaTitle, languageId, false, false);
					locale.SeName = await _urlRecordService.GetSeNameAsync(collectionItem, languageId, false, false);
				};

                // Language id 0 gives the standard (non-localized) search engine name.
                model.SeName = await _urlRecordService.GetSeNameAsync(collectionItem, 0, ensureTwoPublishedLanguages: false);
            }

			//prepare localized properties
			model.Locales = await _localizedModelFactory.PrepareLocalizedModelsAsync(localizedModelConfiguration);

			//prepare available customer roles
			await _aclSupportedModelFactory.PrepareModelCustomerRolesAsync(model, collectionItem, excludeProperties);

			//prepare available stores for mapping
			await _storeMappingSupportedModelFactory.PrepareModelStoresAsync(model, collectionItem, excludeProperties);

			//prepare available manufacturers
			await _baseAdminModelFactory.PrepareManufacturersAsync(model.AvailableManufacturers);

			//prepare available vendors
			await _baseAdminModelFactory.PrepareVendorsAsync(model.AvailableVendors);

			// The vendor dropdown is hidden when the vendor list offers no real choice.
			model.HideVendorsList = model.AvailableVendors.SelectionIsNotPossible();

			//prepara available collection templates
			var collectionTemplates = await _collectionTemplateService.GetAllCollectionTemplatesAsync();
			// Templates are listed in the order the service returns them; each option's Value is
			// the template Id as a string.
			foreach (var template in collectionTemplates)
			{
				model.AvailableCollectionTemplates.Add(new SelectListItem
				{
					Text = template.Name,
					Value = template.Id.ToString()
				});
			}

			//prepare model vendor
			var currentVendor = await _workContext.GetCurrentVendorAsync();
			// True when the current work context has a vendor, meaning the signed-in customer acts
			// as a vendor.
			model.IsLoggedInAsVendor = currentVendor != null;
		}

		return model;
	}

	/// <summary>
	/// Builds the product grid of one collection item, paging in the service with the same 1-based
	/// to 0-based page conversion and including hidden records.
	/// </summary>
	public virtual async Task<CollectionProductListModel> PrepareCollectionProductListModelAsync(CollectionProductSearchModel searchModel)
	{
		var collectionProducts = await _collectionService.GetCollectionProductsByCollectionItemIdAsync(searchModel.CollectionItemId,
			pageIndex: searchModel.Page - 1, pageSize: searchModel.PageSize, showHidden: true);
		return await new CollectionProductListModel().PrepareToGridAsync(searchModel, collectionProducts,  () =>
		{
			return collectionProducts.SelectAwait(async x =>
			{
				// One product lookup per row. A missing product shows as "Unknown" and counts as
				// unpublished.
				var product = await _productService.GetProductByIdAsync(x.ProductId);

				return new CollectionProductModel
				{
					Id = x.Id,
					CollectionItemId = x.CollectionItemId,
					ProductId = x.ProductId,
					DisplayOrder = x.DisplayOrder,
					ProductName = product != null ? product.Name : "Unknown",
					Published = product != null && product.Published
				};
			});
		});
	}

	public virtual async Task<CollectionPictureListModel> PrepareCollectionPictureListModelAsync(CollectionPictureSearchModel searchModel)
	{
		// All picture records of the item are loaded, then paged in memory by ToPagedList using
		// the search model's page settings.
		var collectionPictures = (await _collectionService.GetCollectionPicturesByCollectionItemIdAsync(searchModel.CollectionItemId, false)).ToPagedList(searchModel);
		return await new CollectionPictureListModel().PrepareToGridAsync(searchModel, collectionPictures, () =>
		{
			return collectionPictures.SelectAwait(async x =>
			{
				var picture = await _pictureService.GetPictureByIdAsync(x.PictureId);
				// When the record points to no picture, the projection returns null for it, and
				// the Where below drops it. The paging totals were computed before that removal.
				if (picture == null)
				{
					//delete a collection picture without a picture
					await _collectionService.DeleteCollectionPictureAsync(x);
					return null;
				}

				return new CollectionPictureModel
				{
					Id = x.Id,
					CollectionItemId = x.CollectionItemId,
					PictureId = x.PictureId,
					PictureUrl = (await _pictureService.GetPictureUrlAsync(picture)).Url,
					OverrideAltAttribute = picture.AltAttribute,
					OverrideTitleAttribute = picture.TitleAttribute,
					DisplayOrder = x.DisplayOrder
				};
			}).Where(model => model != null);
		});
	}

	#region Tab content

	/// <summary>
	/// Sets only the grid page size; the work is synchronous, so the model is returned in a
	/// completed task.
	/// </summary>
	public virtual Task<TabContentSearchModel> PrepareTabContentSearchModelAsync(TabContentSearchModel searchModel)
	{
		if (searchModel == null)
			throw new ArgumentNullException(nameof(searchModel));

		searchModel.SetGridPageSize();

		return Task.FromResult(searchModel);
	}

	/// <summary>
	/// Lists the collections linked to the entity shown in an admin tab, filtered by either the
	/// product or the manufacturer id.
	/// </summary>
	public virtual async Task<CollectionListModel> PrepareCollectionListModelAsync(TabContentSearchModel searchModel)
	{
		if (searchModel == null)
			throw new ArgumentNullException(nameof(searchModel));

		int onlyProductId = 0,
			onlyManufacturerId = 0;

		// EntityGroup is matched without regard to case. For example, "product" with EntityId 12
		// sets onlyProductId to 12 and leaves onlyManufacturerId at 0.
		if (searchModel.EntityGroup.Equals("PRODUCT", StringComparison.InvariantCultureIgnoreCase))
			onlyProductId = searchModel.EntityId;
		if (searchModel.EntityGroup.Equals("MANUFACTURER", StringComparison.InvariantCultureIgnoreCase))
            onlyManufacturerId = searchModel.EntityId;

		// Any other group, or an EntityId of 0, returns an empty list model without querying the
		// service.
		if (onlyProductId == 0 && onlyManufacturerId == 0)
			return new CollectionListModel();

		// The product and manufacturer ids are passed positionally after an empty name filter. The
		// omitted optional filters take their default values.
		var collectionItems = await _collectionService.SearchCollectionsAsync("",
			onlyProductId,
			onlyManufacturerId,
			pageIndex: searchModel.Page - 1,
			pageSize: searchModel.PageSize
			);

        // Rows are projected exactly as in the main collection list: manufacturer name, an empty
        // FullDescription, and a thumbnail of the first picture at size 75.
        return await new CollectionListModel().PrepareToGridAsync(searchModel, collectionItems, () =>
		{
			return collectionItems.SelectAwait(async x =>
			{
				//fill in model values from the entity
                CollectionItemModel simpleCollectionModel = x.ToModel<CollectionItemModel>();

                Manufacturer manufacturer = await _manufacturerService.GetManufacturerByIdAsync(x.ManufacturerId);
                if (manufacturer != null)
                    simpleCollectionModel.ManufacturerName = manufacturer.Name;
                simpleCollectionModel.FullDescription = "";
                CollectionPicture collectionPicture = (await _collectionService.GetCollectionPicturesByCollectionItemIdAsync(x.Id, true)).FirstOrDefault();
                Picture picture = null;
                if (collectionPicture != null)
                    picture = await _pictureService.GetPictureByIdAsync(collectionPicture.PictureId);
                var pictureUrl = await _pictureService.GetPictureUrlAsync(picture, 75);
                simpleCollectionModel.PictureThumbnailUrl = pictureUrl.Url;
                return simpleCollectionModel;
            });
		});
	}

	#endregion
    #endregion

    #region Adding collection

    /// <summary>
    /// Prepares the add-collection form: grid page size, then the store, manufacturer and vendor
    /// dropdowns, each paired with a hide flag.
    /// </summary>
    public virtual async Task<AddCollectionModel> PrepareAddCollectionModelAsync(AddCollectionModel searchModel)
	{
		if (searchModel == null)
			throw new ArgumentNullException(nameof(searchModel));

		searchModel.SetGridPageSize();

		await _baseAdminModelFactory.PrepareStoresAsync(searchModel.AvailableStores);

		// Same store-hiding rule as the list page, so both forms show or hide the store filter
		// under the same conditions.
		searchModel.HideStoresList = _catalogSettings.IgnoreStoreLimitations || searchModel.AvailableStores.SelectionIsNotPossible();

		//prepare available manufacturers
		await _baseAdminModelFactory.PrepareManufacturersAsync(searchModel.AvailableManufacturers);

		//prepare available vendors
		await _baseAdminModelFactory.PrepareVendorsAsync(searchModel.AvailableVendors);

		// The vendor dropdown is hidden when the vendor list offers no real choice, matching the
		// item edit form.
		searchModel.HideVendorsList = searchModel.AvailableVendors.SelectionIsNotPossible();

		return searchModel;
	}
	#endregion
}
