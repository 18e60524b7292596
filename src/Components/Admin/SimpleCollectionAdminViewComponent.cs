/*
 * Renders the collection tab shown on the admin product or manufacturer edit page. Each call first
 * checks the manage-collection permission, then reads the edited entity's id from the widget's
 * additional data. It asks the admin model factory for a tab content search model tagged with the
 * entity group and id, and returns the plugin's admin view built on that model. A failed check at
 * either step returns empty content instead of the tab.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Areas.Admin.Factories;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Security;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Security;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Components.Admin
{
    /// <summary>
    /// Shows the collections of the product or manufacturer being edited
    /// </summary>
    [ViewComponent(Name = "SimpleCollectionAdmin")]
    public class SimpleCollectionAdminViewComponent : NopViewComponent
    {
        #region Fields

        private readonly ICollectionAdminModelFactory _collectionAdminModelFactory;
        private readonly IPermissionService _permissionService;

        #endregion

        #region Ctor

        public SimpleCollectionAdminViewComponent(ICollectionAdminModelFactory collectionAdminModelFactory,
            IPermissionService permissionService)
        {
            _collectionAdminModelFactory = collectionAdminModelFactory;
            _permissionService = permissionService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called by the widget system with the zone being rendered and the model of the entity
        /// being edited.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return Content("");

            // Rejects data that is not an entity model, and entities with Id 0, which have not
            // been saved yet and so have nothing to look up.
            if (additionalData is not BaseNopEntityModel entityModel || entityModel.Id == 0)
                return Content("");

            // The zone name is compared ignoring case, and every zone other than the product
            // details block is treated as a manufacturer.
            var searchModel = await _collectionAdminModelFactory.PrepareTabContentSearchModelAsync(new TabContentSearchModel
            {
                EntityGroup = widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock, StringComparison.InvariantCultureIgnoreCase) ? "PRODUCT" : "MANUFACTURER",
                EntityId = entityModel.Id
            });

            return View($"{Configurations.ViewPath}AdminTabStripContent.cshtml", searchModel);
        }

        #endregion
    }
}
