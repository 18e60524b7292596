/*
 * Adds collection message tokens to a token list as an extension on the platform's token provider,
 * so message services can call it next to the built-in token methods. Because the class is static,
 * it takes its services from the engine container on each call instead of by injection. After
 * adding its tokens, it raises an event so subscribers can add more.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Messages;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Core.Domain;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Vendors;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services;

public static class MessageTokenProviderExtensions
{
    public static async Task AddCollectionTokensAsync(this IMessageTokenProvider messageTokenProvider, IList<Token> tokens, CollectionItem collection, int languageId)
    {
        var eventPublisher = EngineContext.Current.Resolve<IEventPublisher>();
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var urlRecordService = EngineContext.Current.Resolve<IUrlRecordService>();

        tokens.Add(new Token("Simple.Collection.Id", collection.Id.ToString()));
        // Name and short description are localized for the given language id, and the short
        // description is marked to skip HTML encoding.
        tokens.Add(new Token("Simple.Collection.Name", await localizationService.GetLocalizedAsync(collection, x => x.Name, languageId)));
        tokens.Add(new Token("Simple.Collection.ShortDescription", await localizationService.GetLocalizedAsync(collection, x => x.ShortDescription, languageId), true));
        // Both image URL tokens are always added as empty strings, so templates that use them
        // render nothing there.
        tokens.Add(new Token("Simple.Collection.MainImageUrl", ""));
        tokens.Add(new Token("Simple.Collection.MiniImageUrl", ""));

        var store = await EngineContext.Current.Resolve<IStoreContext>().GetCurrentStoreAsync();
        if (store == null)
            throw new Exception("Current store cannot be loaded");

        var storeUrl = store.Url;
        var seName = await urlRecordService.GetSeNameAsync(collection);
        // The store URL is followed directly by the collection's SEO name with no separator added;
        // for example, a store URL ending in a slash and the name summer-set give that URL plus
        // summer-set.
        var url = string.Format("{0}{1}", storeUrl, seName);

        // The URL token skips HTML encoding, so it is placed into the message exactly as built
        // above.
        tokens.Add(new Token("Simple.Collection.URL", url, true));
        
        //event notification
        await eventPublisher.EntityTokensAddedAsync(collection, tokens);
    }
}
