/*
 * Maps two language-prefixed routes to the Collection controller: one that emails a friend about a
 * collection chosen by numeric id, and one that returns collection products.
 */
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        #region Methods

        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            var lang = GetLanguageRoutePattern();

            // The min(0) constraint lets only integer ids of zero or more match, so a negative id
            // does not reach this action.
            endpointRouteBuilder.MapControllerRoute("CollectionEmailAFriend", lang + "/collectionemailafriend/{collectionId:min(0)}",
                new { controller = "Collection", action = "CollectionEmailAFriend" });

            endpointRouteBuilder.MapControllerRoute("GetCollectionProducts",
                lang + "/collection/products/",
                new { controller = "Collection", action = "GetCollectionProducts" });
        }

        #endregion

        #region Properties

        /// <summary>
        /// A priority of 1 sits above the -2000000 that RouteProviderSEO uses.
        /// </summary>
        public int Priority => 1;

        #endregion
    }
}
