// Stand-in of nopCommerce's domain entities and settings classes (Nop.Core.Domain.*): the properties the plugin and the host stand-in use.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity, Localization.ILocalizedEntity, Seo.ISlugSupported, Security.IAclSupported, Stores.IStoreMappingSupported
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string FullDescription { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public int VendorId { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public bool SubjectToAcl { get; set; }
        public bool LimitedToStores { get; set; }
        public int DisplayOrder { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public int ManufacturerId { get; set; }
    }

    public class ProductPicture : BaseEntity
    {
        public int ProductId { get; set; }
        public int PictureId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class Manufacturer : BaseEntity, Localization.ILocalizedEntity, Seo.ISlugSupported, Security.IAclSupported, Stores.IStoreMappingSupported
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public bool SubjectToAcl { get; set; }
        public bool LimitedToStores { get; set; }
        public int DisplayOrder { get; set; }
    }

    public enum ProductSortingEnum
    {
        Position = 0,
        NameAsc = 5,
        NameDesc = 6,
        PriceAsc = 10,
        PriceDesc = 11,
        CreatedOn = 15
    }

    /// <summary>
    /// Initial values stand in here for stored ones, while nopCommerce's settings classes get their
    /// values from the stored settings.
    /// </summary>
    public class CatalogSettings : ISettings
    {
        public bool EmailAFriendEnabled { get; set; } = true;
        public bool AllowAnonymousUsersToEmailAFriend { get; set; }
        public bool ShowShareButton { get; set; }
        public string PageShareCode { get; set; }
        public bool UseAjaxCatalogProductsLoading { get; set; }
        public string DefaultViewMode { get; set; } = "grid";
        public bool IgnoreStoreLimitations { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Common
{
    /// <summary>
    /// Has no properties in this stub, unlike nopCommerce's CommonSettings.
    /// </summary>
    public class CommonSettings : ISettings
    {
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public int VendorId { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public bool Active { get; set; }
        public bool IsSystemRole { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string AdministratorsRoleName => "Administrators";
        public static string RegisteredRoleName => "Registered";
        public static string GuestsRoleName => "Guests";
        public static string LastContinueShoppingPageAttribute => "LastContinueShoppingPage";
    }
}

namespace Nop.Core.Domain.Localization
{
    /// <summary>Marker of an entity with localized properties</summary>
    public interface ILocalizedEntity
    {
    }

    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public string UniqueSeoCode { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ActivityLog : BaseEntity
    {
        public string ActivityLogTypeSystemKeyword { get; set; }
        public int? EntityId { get; set; }
        public string EntityName { get; set; }
        public int CustomerId { get; set; }
        public string Comment { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public string MimeType { get; set; }
        public string SeoFilename { get; set; }
        public string AltAttribute { get; set; }
        public string TitleAttribute { get; set; }
        public bool IsNew { get; set; }
        public byte[] BinaryData { get; set; }
    }

    /// <summary>
    /// As with CatalogSettings, these initial values take the place of stored settings.
    /// </summary>
    public class MediaSettings : ISettings
    {
        public int ManufacturerThumbPictureSize { get; set; } = 420;
        public int ProductDetailsPictureSize { get; set; } = 550;
        public int ProductThumbPictureSizeOnProductDetailsPage { get; set; } = 100;
        public bool DefaultPictureZoomEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public class MessageTemplate : BaseEntity, Localization.ILocalizedEntity, Stores.IStoreMappingSupported
    {
        public string Name { get; set; }
        public string BccEmailAddresses { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsActive { get; set; }
        public int EmailAccountId { get; set; }
        public bool LimitedToStores { get; set; }
    }

    public class EmailAccount : BaseEntity
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
    }

    public class QueuedEmail : BaseEntity
    {
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string ReplyTo { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public int EmailAccountId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class EmailAccountSettings : ISettings
    {
        public int DefaultEmailAccountId { get; set; }
    }

    /// <summary>
    /// No properties here, unlike nopCommerce's MessagesSettings.
    /// </summary>
    public class MessagesSettings : ISettings
    {
    }
}

namespace Nop.Core.Domain.Security
{
    /// <summary>Marker of an entity limited by customer roles</summary>
    public interface IAclSupported
    {
        bool SubjectToAcl { get; set; }
    }

    public class AclRecord : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public class PermissionRecord : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public string Category { get; set; }
    }

    public class PermissionRecordCustomerRoleMapping : BaseEntity
    {
        public int PermissionRecordId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public class CaptchaSettings : ISettings
    {
        public bool Enabled { get; set; }
        public bool ShowOnEmailProductToFriendPage { get; set; }
    }
}

namespace Nop.Core.Domain.Seo
{
    /// <summary>Marker of an entity with a search engine friendly name</summary>
    public interface ISlugSupported
    {
    }

    public class UrlRecord : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public string Slug { get; set; }
        public bool IsActive { get; set; }
        public int LanguageId { get; set; }
    }

    public class SeoSettings : ISettings
    {
        public bool GenerateProductMetaDescription { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Stores
{
    /// <summary>Marker of an entity limited to stores</summary>
    public interface IStoreMappingSupported
    {
        bool LimitedToStores { get; set; }
    }

    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class StoreMapping : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Vendors
{
    public class Vendor : BaseEntity
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}
