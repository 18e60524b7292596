// Stand-in of nopCommerce's Nop.Services catalog, media, messages, plugins and widgets: written from the plugin's calls.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Affiliates;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Catalog;

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
        Task<IList<Product>> GetProductsBySkuAsync(string[] skuArray, int vendorId = 0);
        Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, string keywords = null, int manufacturerId = 0, int vendorId = 0, bool showHidden = false);
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductManufacturer> _productManufacturerRepository;

        public ProductService(IRepository<Product> productRepository, IRepository<ProductManufacturer> productManufacturerRepository)
        {
            _productRepository = productRepository;
            _productManufacturerRepository = productManufacturerRepository;
        }

        public virtual Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public virtual Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) => _productRepository.GetByIdsAsync(productIds);

        public virtual async Task<IList<Product>> GetProductsBySkuAsync(string[] skuArray, int vendorId = 0)
        {
            ArgumentNullException.ThrowIfNull(skuArray);
            //SKUs match without case, as on the host's usual database collations
            var skus = skuArray.Select(sku => sku.Trim().ToLowerInvariant()).ToArray();
            return await _productRepository.Table.Where(p => !p.Deleted && skus.Contains(p.Sku.ToLower()) && (vendorId == 0 || p.VendorId == vendorId)).ToListAsync();
        }

        public virtual async Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, string keywords = null, int manufacturerId = 0, int vendorId = 0, bool showHidden = false)
        {
            var query = _productRepository.Table.Where(p => !p.Deleted && (showHidden || p.Published));
            if (!string.IsNullOrWhiteSpace(keywords))
                query = query.Where(p => p.Name.Contains(keywords) || p.Sku == keywords);
            if (manufacturerId > 0)
                query = query.Where(p => _productManufacturerRepository.Table.Any(pm => pm.ProductId == p.Id && pm.ManufacturerId == manufacturerId));
            if (vendorId > 0)
                query = query.Where(p => p.VendorId == vendorId);

            return await query.OrderBy(p => p.DisplayOrder).ThenBy(p => p.Id).ToPagedListAsync(pageIndex, pageSize);
        }
    }

    public interface IManufacturerService
    {
        Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
        Task<IList<Manufacturer>> GetAllManufacturersAsync(bool showHidden = false);
    }

    public class ManufacturerService : IManufacturerService
    {
        private readonly IRepository<Manufacturer> _manufacturerRepository;

        public ManufacturerService(IRepository<Manufacturer> manufacturerRepository)
        {
            _manufacturerRepository = manufacturerRepository;
        }

        public virtual Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => _manufacturerRepository.GetByIdAsync(manufacturerId);

        public virtual async Task<IList<Manufacturer>> GetAllManufacturersAsync(bool showHidden = false) =>
            await _manufacturerRepository.Table.Where(m => !m.Deleted && (showHidden || m.Published)).OrderBy(m => m.DisplayOrder).ThenBy(m => m.Id).ToListAsync();
    }

    public static class ProductExtensions
    {
        /// <summary>Sorts products; names sort by their localized value in the given language</summary>
        public static IQueryable<Product> OrderBy(this IQueryable<Product> productsQuery, IRepository<LocalizedProperty> localizedPropertyRepository,
            Language currentLanguage, ProductSortingEnum orderBy)
        {
            if (orderBy is ProductSortingEnum.NameAsc or ProductSortingEnum.NameDesc)
            {
                var languageId = currentLanguage?.Id ?? 0;
                var names = from p in productsQuery
                            from lp in localizedPropertyRepository.Table.Where(lp => lp.EntityId == p.Id && lp.LanguageId == languageId
                                && lp.LocaleKeyGroup == nameof(Product) && lp.LocaleKey == nameof(Product.Name)).DefaultIfEmpty()
                            select new { p, name = lp == null || lp.LocaleValue == null ? p.Name : lp.LocaleValue };
                return (orderBy == ProductSortingEnum.NameAsc ? names.OrderBy(x => x.name) : names.OrderByDescending(x => x.name)).Select(x => x.p);
            }

            return orderBy switch
            {
                ProductSortingEnum.PriceAsc => productsQuery.OrderBy(p => p.Price),
                ProductSortingEnum.PriceDesc => productsQuery.OrderByDescending(p => p.Price),
                ProductSortingEnum.CreatedOn => productsQuery.OrderByDescending(p => p.CreatedOnUtc),
                _ => productsQuery
            };
        }
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<Picture> GetPictureByIdAsync(int pictureId);
        Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true);
        Task<byte[]> LoadPictureBinaryAsync(Picture picture);
        Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true);
        Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true);
        Task<Picture> SetSeoFilenameAsync(int pictureId, string seoFilename);
        Task<string> GetPictureSeNameAsync(string name);
        Task DeletePictureAsync(Picture picture);
    }

    /// <summary>Pictures kept in the database and served by the host at /picture/{id} (no resizing)</summary>
    public class PictureService : IPictureService
    {
        private readonly IRepository<Picture> _pictureRepository;
        private readonly IWebHelper _webHelper;

        public PictureService(IRepository<Picture> pictureRepository, IWebHelper webHelper)
        {
            _pictureRepository = pictureRepository;
            _webHelper = webHelper;
        }

        public virtual Task<Picture> GetPictureByIdAsync(int pictureId) => _pictureRepository.GetByIdAsync(pictureId);

        public virtual Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true)
        {
            // showDefaultPicture is ignored, and a null picture gives an empty string. nopCommerce
            // returns the default picture's URL when showDefaultPicture is true.
            var url = picture == null ? string.Empty
                : $"{_webHelper.GetStoreLocation()}picture/{picture.Id}/{picture.SeoFilename}" + (targetSize > 0 ? $"?size={targetSize}" : string.Empty);
            return Task.FromResult((url, picture));
        }

        public virtual Task<byte[]> LoadPictureBinaryAsync(Picture picture) => Task.FromResult(picture?.BinaryData ?? Array.Empty<byte>());

        public virtual async Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true)
        {
            var picture = new Picture
            {
                BinaryData = pictureBinary, MimeType = mimeType, SeoFilename = UrlRecordService.GetSeName(seoFilename), AltAttribute = altAttribute, TitleAttribute = titleAttribute, IsNew = isNew
            };
            await _pictureRepository.InsertAsync(picture);
            return picture;
        }

        public virtual async Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
        {
            var picture = await GetPictureByIdAsync(pictureId);
            if (picture == null)
                return null;

            // validateBinary is ignored and the bytes are stored as given. nopCommerce can
            // validate and resize the binary before saving it.
            picture.BinaryData = pictureBinary;
            picture.MimeType = mimeType;
            picture.SeoFilename = UrlRecordService.GetSeName(seoFilename);
            picture.AltAttribute = altAttribute;
            picture.TitleAttribute = titleAttribute;
            picture.IsNew = isNew;
            await _pictureRepository.UpdateAsync(picture);
            return picture;
        }

        public virtual async Task<Picture> SetSeoFilenameAsync(int pictureId, string seoFilename)
        {
            var picture = await GetPictureByIdAsync(pictureId);
            if (picture == null)
                return null;

            picture.SeoFilename = seoFilename;
            await _pictureRepository.UpdateAsync(picture);
            return picture;
        }

        public virtual Task<string> GetPictureSeNameAsync(string name) => Task.FromResult(UrlRecordService.GetSeName(name));

        public virtual Task DeletePictureAsync(Picture picture) => _pictureRepository.DeleteAsync(picture);
    }
}

namespace Nop.Services.Messages
{
    public class Token
    {
        public Token(string key, object value, bool neverHtmlEncoded = false)
        {
            Key = key;
            Value = value;
            NeverHtmlEncoded = neverHtmlEncoded;
        }

        public string Key { get; }
        public object Value { get; }
        public bool NeverHtmlEncoded { get; }
    }

    public interface ITokenizer
    {
        string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode);
    }

    /// <summary>Replaces %Token.Key% placeholders</summary>
    public class Tokenizer : ITokenizer
    {
        public virtual string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode)
        {
            foreach (var token in tokens)
            {
                var value = token.Value?.ToString() ?? string.Empty;
                // Matching here is always case-insensitive, and %if ... endif% blocks are left as
                // plain text. nopCommerce's Tokenizer takes case sensitivity from the message
                // template settings and can also evaluate those conditional statements.
                template = template.Replace($"%{token.Key}%", htmlEncode && !token.NeverHtmlEncoded ? WebUtility.HtmlEncode(value) : value, StringComparison.InvariantCultureIgnoreCase);
            }
            return template;
        }
    }

    public class MessageTokensAddedEvent<T>
    {
        public MessageTokensAddedEvent(MessageTemplate message, IList<T> tokens)
        {
            Message = message;
            Tokens = tokens;
        }

        public MessageTemplate Message { get; }
        public IList<T> Tokens { get; }
    }

    public class EntityTokensAddedEvent<T, U> where T : BaseEntity
    {
        public EntityTokensAddedEvent(T entity, IList<U> tokens)
        {
            Entity = entity;
            Tokens = tokens;
        }

        public T Entity { get; }
        public IList<U> Tokens { get; }
    }

    public static class EventPublisherExtensions
    {
        public static Task MessageTokensAddedAsync<U>(this IEventPublisher eventPublisher, MessageTemplate message, IList<U> tokens) =>
            eventPublisher.PublishAsync(new MessageTokensAddedEvent<U>(message, tokens));

        public static Task EntityTokensAddedAsync<T, U>(this IEventPublisher eventPublisher, T entity, IList<U> tokens) where T : BaseEntity =>
            eventPublisher.PublishAsync(new EntityTokensAddedEvent<T, U>(entity, tokens));
    }

    public interface IMessageTokenProvider
    {
        Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount);
        Task AddCustomerTokensAsync(IList<Token> tokens, Customer customer);
    }

    public class MessageTokenProvider : IMessageTokenProvider
    {
        public virtual Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount)
        {
            // Only three store tokens are added, and no token-added event is published.
            // nopCommerce also adds company details and social links, then publishes
            // EntityTokensAddedEvent for the store.
            tokens.Add(new Token("Store.Name", store.Name));
            tokens.Add(new Token("Store.URL", store.Url, true));
            tokens.Add(new Token("Store.Email", emailAccount.Email));
            return Task.CompletedTask;
        }

        public virtual Task AddCustomerTokensAsync(IList<Token> tokens, Customer customer)
        {
            // Only the email and username tokens are added. nopCommerce also adds name tokens and
            // others, and publishes EntityTokensAddedEvent for the customer.
            tokens.Add(new Token("Customer.Email", customer.Email));
            tokens.Add(new Token("Customer.Username", customer.Username));
            return Task.CompletedTask;
        }
    }

    public interface IMessageTemplateService
    {
        Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);
        Task InsertMessageTemplateAsync(MessageTemplate messageTemplate);
    }

    public class MessageTemplateService : IMessageTemplateService
    {
        private readonly IRepository<MessageTemplate> _messageTemplateRepository;
        private readonly IStoreMappingService _storeMappingService;

        public MessageTemplateService(IRepository<MessageTemplate> messageTemplateRepository, IStoreMappingService storeMappingService)
        {
            _messageTemplateRepository = messageTemplateRepository;
            _storeMappingService = storeMappingService;
        }

        public virtual async Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null)
        {
            var query = _messageTemplateRepository.Table.Where(mt => mt.Name == messageTemplateName);
            query = await _storeMappingService.ApplyStoreMapping(query, storeId ?? 0);
            return await query.OrderBy(mt => mt.Id).ToListAsync();
        }

        public virtual Task InsertMessageTemplateAsync(MessageTemplate messageTemplate) => _messageTemplateRepository.InsertAsync(messageTemplate);
    }

    public interface IEmailAccountService
    {
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    }

    public class EmailAccountService : IEmailAccountService
    {
        private readonly IRepository<EmailAccount> _emailAccountRepository;

        public EmailAccountService(IRepository<EmailAccount> emailAccountRepository)
        {
            _emailAccountRepository = emailAccountRepository;
        }

        public virtual Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => _emailAccountRepository.GetByIdAsync(emailAccountId);

        public virtual Task<IList<EmailAccount>> GetAllEmailAccountsAsync() => _emailAccountRepository.GetAllAsync(query => query.OrderBy(e => e.Id));
    }

    public interface IQueuedEmailService
    {
        Task InsertQueuedEmailAsync(QueuedEmail queuedEmail);
    }

    /// <summary>Emails are queued as rows and never sent</summary>
    public class QueuedEmailService : IQueuedEmailService
    {
        private readonly IRepository<QueuedEmail> _queuedEmailRepository;

        public QueuedEmailService(IRepository<QueuedEmail> queuedEmailRepository)
        {
            _queuedEmailRepository = queuedEmailRepository;
        }

        public virtual Task InsertQueuedEmailAsync(QueuedEmail queuedEmail) => _queuedEmailRepository.InsertAsync(queuedEmail);
    }

    /// <summary>Base of the plugin's message service: picks templates and accounts, replaces tokens, queues the email</summary>
    public class WorkflowMessageService
    {
        private readonly EmailAccountSettings _emailAccountSettings;
        private readonly IEmailAccountService _emailAccountService;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly IQueuedEmailService _queuedEmailService;
        private readonly ITokenizer _tokenizer;

        public WorkflowMessageService(CommonSettings commonSettings,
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
            MessagesSettings messagesSettings)
        {
            // This stub keeps only seven of the injected services and drops the rest, such as the
            // event publisher, the token provider and the store context; nopCommerce's
            // WorkflowMessageService stores them all for its many notification methods.
            _emailAccountSettings = emailAccountSettings;
            _emailAccountService = emailAccountService;
            _languageService = languageService;
            _localizationService = localizationService;
            _messageTemplateService = messageTemplateService;
            _queuedEmailService = queuedEmailService;
            _tokenizer = tokenizer;
        }

        protected virtual async Task<IList<MessageTemplate>> GetActiveMessageTemplatesAsync(string messageTemplateName, int storeId) =>
            (await _messageTemplateService.GetMessageTemplatesByNameAsync(messageTemplateName, storeId)).Where(mt => mt.IsActive).ToList();

        /// <summary>
        /// The languageId argument is ignored here, and the account comes straight from
        /// messageTemplate.EmailAccountId. nopCommerce first reads the localized EmailAccountId for
        /// that language and uses the template's own value when the localized one is 0.
        /// </summary>
        protected virtual async Task<EmailAccount> GetEmailAccountOfMessageTemplateAsync(MessageTemplate messageTemplate, int languageId) =>
            await _emailAccountService.GetEmailAccountByIdAsync(messageTemplate.EmailAccountId)
            ?? await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId)
            ?? (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();

        protected virtual async Task<int> EnsureLanguageIsActiveAsync(int languageId, int storeId)
        {
            var language = await _languageService.GetLanguageByIdAsync(languageId);
            if (language == null || !language.Published)
                language = (await _languageService.GetAllLanguagesAsync(storeId: storeId)).FirstOrDefault();

            return language?.Id ?? throw new Exception("No active language could be loaded");
        }

        public virtual async Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId, IList<Token> tokens,
            string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null,
            string replyToEmailAddress = null, string replyToName = null, string fromEmail = null, string fromName = null, string subject = null)
        {
            ArgumentNullException.ThrowIfNull(messageTemplate);
            ArgumentNullException.ThrowIfNull(emailAccount);

            // A subject passed in by the caller is always overwritten here. nopCommerce uses the
            // localized template subject only when the subject argument is empty. The attachment
            // path, attachment name and replyToName arguments are also ignored, though nopCommerce
            // copies them onto the queued email.
            subject = await _localizationService.GetLocalizedAsync(messageTemplate, mt => mt.Subject, languageId);
            var body = await _localizationService.GetLocalizedAsync(messageTemplate, mt => mt.Body, languageId);

            var email = new QueuedEmail
            {
                From = fromEmail ?? emailAccount.Email,
                FromName = fromName ?? emailAccount.DisplayName,
                To = toEmailAddress,
                ToName = toName,
                ReplyTo = replyToEmailAddress,
                Bcc = messageTemplate.BccEmailAddresses,
                Subject = _tokenizer.Replace(subject, tokens, false),
                Body = _tokenizer.Replace(body, tokens, true),
                EmailAccountId = emailAccount.Id,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _queuedEmailService.InsertQueuedEmailAsync(email);
            return email.Id;
        }
    }

    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; }
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        Task ErrorNotificationAsync(Exception exception, bool logException = true);
    }

    /// <summary>Notifications kept in TempData until the next page shows them</summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;
        private readonly ILogger _logger;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory, ILogger logger)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
            _logger = logger;
        }

        protected virtual void PrepareTempData(NotifyType type, string message, bool encode = true)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var messages = tempData.TryGetValue(TempDataKey, out var value) && value is string json
                ? JsonSerializer.Deserialize<List<NotifyData>>(json)
                : new List<NotifyData>();
            messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            tempData[TempDataKey] = JsonSerializer.Serialize(messages);
        }

        public virtual void SuccessNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Success, message, encode);

        public virtual void WarningNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Warning, message, encode);

        public virtual void ErrorNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Error, message, encode);

        public virtual async Task ErrorNotificationAsync(Exception exception, bool logException = true)
        {
            if (exception == null)
                return;
            if (logException)
                await _logger.ErrorAsync(exception.Message, exception);
            ErrorNotification(exception.Message);
        }
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public int DisplayOrder { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public interface IMiscPlugin : IPlugin
    {
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        bool HideInWidgetList { get; }
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
    }
}
