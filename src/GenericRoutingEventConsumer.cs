/*
 * Routes slug requests for collection items: when a generic routing event carries a URL record for
 * a CollectionItem, it rewrites the route values to Collection/CollectionDetails with the record's
 * id and slug.
 */
using System;
using System.Threading.Tasks;
using Nop.Core.Domain.Seo;
using Nop.Services.Events;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    public class GenericRoutingEventConsumer : IConsumer<GenericRoutingEvent>
    {
        public Task HandleEventAsync(GenericRoutingEvent eventMessage)
        {
            var urlRecord = eventMessage?.UrlRecord;
            // A null message or a missing URL record leaves routing unchanged.
            if (urlRecord == null)
            {
                return Task.CompletedTask;
            }

            // The match ignores case, and records for any other entity name fall through
            // untouched.
            if (urlRecord.EntityName.Equals(nameof(MelveVo.Plugin.Misc.SimpleCollection.Domain.CollectionItem), StringComparison.InvariantCultureIgnoreCase))
            {
                eventMessage.RouteValues[NopRoutingDefaults.RouteValue.Controller] = "Collection";
                eventMessage.RouteValues[NopRoutingDefaults.RouteValue.Action] = "CollectionDetails";
                // The id is passed under the key collectionid.
                eventMessage.RouteValues["collectionid"] = urlRecord.EntityId;
                eventMessage.RouteValues[NopRoutingDefaults.RouteValue.SeName] = urlRecord.Slug;

                return Task.CompletedTask;
            }

            return Task.CompletedTask;
        }
    }
}
