/*
 * Routes URL records whose entity name is "collectioncollection" to the Collection controller's
 * CollectionList action. The record's entity id and slug go into the route values. The handler
 * returns without changes when the event, its URL record or its route data is null.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Nop.Services.Events;
using Nop.Web.Framework.Seo;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    /// <summary>
    /// Represents custom URL record entity event consumer
    /// </summary>
    public class CustomUrlRecordEntityEventConsumer : IConsumer<CustomUrlRecordEntityNameRequestedEvent>
    {
        public void HandleEvent(CustomUrlRecordEntityNameRequestedEvent eventMessage)
        {
            if (eventMessage == null)
                return;

            var urlRecord = eventMessage.UrlRecord;
            if (urlRecord == null)
                return;

            var routeData = eventMessage.RouteData;
            if (routeData == null)
                return;

            // The stored name is lowercased first, so "CollectionCollection" also matches; any
            // other entity name leaves the route data unchanged.
            if (urlRecord.EntityName.ToLowerInvariant() == "collectioncollection")
            {
                routeData.Values["controller"] = "Collection";
                routeData.Values["action"] = "CollectionList";
                routeData.Values["collectionitemid"] = urlRecord.EntityId;
                routeData.Values["SeName"] = urlRecord.Slug;
            }
        }
    }
}
