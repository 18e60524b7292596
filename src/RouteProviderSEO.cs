/*
 * Maps a one-segment slug route to the collection slug action, and maps the email-a-friend route
 * again under the same route name and controller action as RouteProvider.
 */
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    public class RouteProviderSEO : BaseRouteProvider, IRouteProvider
    {
        #region Methods

        /// <summary>
        /// Register routes
        /// </summary>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            var lang = GetLanguageRoutePattern();
            // The slash is appended once here, so neither pattern below starts with its own slash.
            lang += "/";
            // {SeName} has no constraint, so any single path segment after the language prefix
            // matches this route.
            endpointRouteBuilder.MapControllerRoute("CollectionPost", lang + "{SeName}", new { controller = "Collection", action = "CollectionSlug" });

            endpointRouteBuilder.MapControllerRoute("CollectionEmailAFriend", lang + "collectionemailafriend/{collectionId:min(0)}",
                new { controller = "Collection", action = "CollectionEmailAFriend" });
        }

        #endregion

        #region Properties
        /// <summary>
        /// -1000000 * 2 gives -2000000, well below RouteProvider's priority of 1.
        /// </summary>
        public int Priority => -1000000 * 2;

        #endregion
    }
}
