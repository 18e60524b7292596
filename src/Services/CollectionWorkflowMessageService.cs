/*
 * Sends a collection's email-a-friend message on top of the platform's workflow message service.
 * It finds the active message template for the current store, picks that template's email account,
 * gathers tokens and queues the notification through the base class. The constructor forwards
 * every dependency to the base class and also keeps its own copies, but the method here reads only
 * the store context, token provider and event publisher. The tokens combine the provider's
 * built-in store and customer tokens with collection tokens from this program's extension method,
 * and then an event lets subscribers add more before sending.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Affiliates;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Catalog;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services
{
    /// <summary>
    /// Inherits the platform's message workflow, so template lookup, language checks and queuing
    /// come from the base class, and adds the collection send method of its interface.
    /// </summary>
    public class CollectionWorkflowMessageService : WorkflowMessageService, ICollectionWorkflowMessageService
    {
        #region Fields

        private readonly CommonSettings _commonSettings;
        private readonly EmailAccountSettings _emailAccountSettings;
        private readonly IAddressService _addressService;
        private readonly IAffiliateService _affiliateService;
        private readonly ICustomerService _customerService;
        private readonly IEmailAccountService _emailAccountService;
        private readonly IEventPublisher _eventPublisher;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly IMessageTokenProvider _messageTokenProvider;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IQueuedEmailService _queuedEmailService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly ITokenizer _tokenizer;
        private readonly MessagesSettings _messagesSettings;
        #endregion

        #region Ctor

        /// <summary>
        /// Each argument goes to the base constructor and is also stored in a local field, so both
        /// sets hold the same injected instances.
        /// </summary>
        public CollectionWorkflowMessageService(CommonSettings commonSettings,
            EmailAccountSettings emailAccountSettings,
            IAddressService addressService,
            IAffiliateService affiliateService,
            ICustomerService customerService,
            IEmailAccountService emailAccountService,
            IEventPublisher eventPublisher,
            ILanguageService languageService,
            ILocalizationService localizationService,
            IMessageTemplateService messageTemplateService,
            IMessageTokenProvider messageTokenProvider,
            IOrderService orderService,
            IProductService productService,
            IQueuedEmailService queuedEmailService,
            IStoreContext storeContext,
            IStoreService storeService,
            ITokenizer tokenizer,
            MessagesSettings messagesSettings) : base(commonSettings,
                emailAccountSettings,
                addressService,
                affiliateService,
                customerService,
                emailAccountService,
                eventPublisher,
                languageService,
                localizationService,
                messageTemplateService,
                messageTokenProvider,
                orderService,
                productService,
                queuedEmailService,
                storeContext,
                storeService,
                tokenizer,
                messagesSettings)
        {
            _commonSettings = commonSettings;
            _emailAccountSettings = emailAccountSettings;
            _addressService = addressService;
            _affiliateService = affiliateService;
            _customerService = customerService;
            _emailAccountService = emailAccountService;
            _eventPublisher = eventPublisher;
            _languageService = languageService;
            _localizationService = localizationService;
            _messageTemplateService = messageTemplateService;
            _messageTokenProvider = messageTokenProvider;
            _orderService = orderService;
            _productService = productService;
            _queuedEmailService = queuedEmailService;
            _storeContext = storeContext;
            _storeService = storeService;
            _tokenizer = tokenizer;
            _messagesSettings = messagesSettings;
        }

        #endregion

        #region Methods
        
        /// <summary>
        /// Returns the int from SendNotificationAsync, or 0 when the current store has no active
        /// template; customer and collection must not be null, while the email strings and the
        /// message are passed on unchecked.
        /// </summary>
        public virtual async Task<int> SendCollectionEmailAFriendMessageAsync(Customer customer, int languageId, CollectionItem collection, string customerEmail, string friendsEmail, string personalMessage)
        {
            if (customer == null)
                throw new ArgumentNullException(nameof(customer));

            if (collection == null)
                throw new ArgumentNullException(nameof(collection));

            var store = await _storeContext.GetCurrentStoreAsync();
            // Swaps the requested language for one the base class confirms as active in this
            // store, so the email account lookup and the tokens both use that id.
            languageId = await EnsureLanguageIsActiveAsync(languageId, store.Id);

            // Only the first active template with the plugin's message name is used, and any
            // further matches are ignored.
            var messageTemplate = (await GetActiveMessageTemplatesAsync(SimpleCollectionDefaults.CollectionEmailAFriendMessage, store.Id)).FirstOrDefault();
            // Without a template nothing is sent, and 0 tells the caller so.
            if (messageTemplate == null)
                return 0;

            //email account
            var emailAccount = await GetEmailAccountOfMessageTemplateAsync(messageTemplate, languageId);

            // All tokens must be in the list before the MessageTokensAddedAsync event below, so
            // its subscribers see and can extend the full set.
            var tokens = new List<Token>();
            await _messageTokenProvider.AddStoreTokensAsync(tokens, store, emailAccount);
            await _messageTokenProvider.AddCustomerTokensAsync(tokens, customer);
            await _messageTokenProvider.AddCollectionTokensAsync(tokens, collection, languageId);
            // The true flag keeps the personal message from being HTML-encoded by the tokenizer,
            // unlike the customer email token below, which uses the default encoding.
            tokens.Add(new Token("Simple.GoodsEmailAFriendMessage", personalMessage, true));
            tokens.Add(new Token("Simple.CustomerEmail", customerEmail));
            await _eventPublisher.MessageTokensAddedAsync(messageTemplate, tokens);
            // The friend receives the message with an empty display name, addressed only by
            // friendsEmail.
            var toName = "";
            return await SendNotificationAsync(messageTemplate, emailAccount,
                languageId, tokens,
                friendsEmail, toName);
        }
        #endregion

    }
}
