/*
 * Builds the admin grid models for collection templates. The search method only applies grid page
 * settings to the incoming model and returns it without awaiting anything. The list method loads
 * every template from the service, cuts out one page using the search model's paging values, and
 * maps that page to view models for the grid.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.SimpleCollection.Areas.Admin.Factories;

public class CollectionTemplateFactory : ICollectionTemplateFactory
{
    #region Fields

    private readonly ICollectionTemplateService _collectionTemplateService;

    #endregion

    #region Ctor

    public CollectionTemplateFactory(ICollectionTemplateService collectionTemplateService)
    {
        _collectionTemplateService = collectionTemplateService;
    }

    #endregion

    #region Methods

    public virtual Task<CollectionTemplateSearchModel> PrepareCollectionTemplateSearchModelAsync(CollectionTemplateSearchModel searchModel)
    {
        if (searchModel == null)
            throw new ArgumentNullException(nameof(searchModel));

        // Page size here decides how many rows the list method later keeps per page.
        searchModel.SetGridPageSize();

        return Task.FromResult(searchModel);
    }

    public virtual async Task<CollectionTemplateListModel> PrepareCollectionTemplateListModelAsync(CollectionTemplateSearchModel searchModel)
    {
        if (searchModel == null)
            throw new ArgumentNullException(nameof(searchModel));

        // Paging happens in memory after the full template list is fetched.
        var templates = (await _collectionTemplateService.GetAllCollectionTemplatesAsync()).ToPagedList(searchModel);

        return new CollectionTemplateListModel().PrepareToGrid(searchModel, templates, () =>
        {
            // Only items on the current page are mapped, because templates is already the paged
            // list.
            return templates.Select(x => x.ToModel<CollectionTemplateModel>());
        });
    }

    #endregion
}
