// Stand-in of nopCommerce's Nop.Services (settings, events, cache consumers, localization, SEO, ACL, stores, customers, logging): written from the plugin's calls.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Localization;

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", NopEntityCacheDefaults<Setting>.Prefix);
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
    }

    /// <summary>Settings stored as Setting rows named "typename.propertyname"</summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository)
        {
            _settingRepository = settingRepository;
        }

        private static string ToText(object value, Type type)
        {
            if (value == null)
                return null;
            var converter = TypeDescriptor.GetConverter(type);
            return type != typeof(string) && !converter.CanConvertFrom(typeof(string))
                ? JsonConvert.SerializeObject(value)
                : converter.ConvertToInvariantString(value);
        }

        private static object FromText(string value, Type type)
        {
            var converter = TypeDescriptor.GetConverter(type);
            return type != typeof(string) && !converter.CanConvertFrom(typeof(string))
                ? JsonConvert.DeserializeObject(value, type)
                : converter.ConvertFromInvariantString(value);
        }

        private static IEnumerable<PropertyInfo> SettingProperties(Type type) =>
            type.GetProperties().Where(p => p.CanRead && p.CanWrite);

        private async Task<Setting> GetSettingAsync(string key, int storeId) =>
            await _settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key.Trim().ToLower() && s.StoreId == storeId);

        public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            (T)await LoadSettingAsync(typeof(T), storeId);

        public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            var prefix = type.Name.ToLower() + ".";
            var rows = await _settingRepository.Table.Where(s => s.Name.StartsWith(prefix)).ToListAsync();
            foreach (var property in SettingProperties(type))
            {
                var row = rows.FirstOrDefault(s => s.Name == prefix + property.Name.ToLower() && s.StoreId == storeId)
                    ?? rows.FirstOrDefault(s => s.Name == prefix + property.Name.ToLower() && s.StoreId == 0);
                if (row?.Value != null)
                    property.SetValue(settings, FromText(row.Value, property.PropertyType));
            }

            return (ISettings)settings;
        }

        public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties(typeof(T)))
                await SetSettingAsync($"{typeof(T).Name}.{property.Name}", ToText(property.GetValue(settings), property.PropertyType), storeId);
        }

        public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLower() + ".";
            await _settingRepository.DeleteAsync(await _settingRepository.Table.Where(s => s.Name.StartsWith(prefix)).ToListAsync());
        }

        public virtual async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = await GetSettingAsync(key, storeId);
            if (setting == null && storeId > 0 && loadSharedValueIfNotFound)
                setting = await GetSettingAsync(key, 0);

            return setting?.Value == null ? defaultValue : (T)FromText(setting.Value, typeof(T));
        }

        /// <summary>
        /// The clearCache argument is ignored in this stub, and no settings cache exists here.
        /// nopCommerce's SettingService clears its settings cache after the write when the flag is
        /// true.
        /// </summary>
        public virtual async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            var text = value as string ?? ToText(value, typeof(T));
            var setting = await GetSettingAsync(key, storeId);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key.Trim().ToLower(), Value = text, StoreId = storeId });
            else
            {
                setting.Value = text;
                await _settingRepository.UpdateAsync(setting);
            }
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    /// <summary>Publishes an event to every registered consumer of its type</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// In this stub, an exception thrown by one consumer ends the loop and reaches the caller,
        /// so later consumers never run. nopCommerce's EventPublisher catches each consumer's
        /// exception, logs it and moves on to the next consumer.
        /// </summary>
        public virtual async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Caching
{
    /// <summary>Clears cached data when entities of a type change</summary>
    public abstract class CacheEventConsumer<TEntity> : Events.IConsumer<EntityInsertedEvent<TEntity>>,
        Events.IConsumer<EntityUpdatedEvent<TEntity>>, Events.IConsumer<EntityDeletedEvent<TEntity>> where TEntity : BaseEntity
    {
        protected readonly IStaticCacheManager _staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

        protected virtual Task ClearCacheAsync(TEntity entity) => Task.CompletedTask;

        protected virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters) =>
            _staticCacheManager.RemoveByPrefixAsync(prefix, prefixParameters);

        private async Task ClearAsync(TEntity entity)
        {
            await RemoveByPrefixAsync(NopEntityCacheDefaults<TEntity>.Prefix);
            await ClearCacheAsync(entity);
        }

        public virtual Task HandleEventAsync(EntityInsertedEvent<TEntity> eventMessage) => ClearAsync(eventMessage.Entity);

        public virtual Task HandleEventAsync(EntityUpdatedEvent<TEntity> eventMessage) => ClearAsync(eventMessage.Entity);

        public virtual Task HandleEventAsync(EntityDeletedEvent<TEntity> eventMessage) => ClearAsync(eventMessage.Entity);
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task<Language> GetLanguageByIdAsync(int languageId);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository)
        {
            _languageRepository = languageRepository;
        }

        /// <summary>
        /// The storeId argument is ignored in this stub, so languages limited to certain stores are
        /// returned for every store. nopCommerce filters the list by store mapping when storeId is
        /// above zero.
        /// </summary>
        public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            await _languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToListAsync();

        public virtual Task<Language> GetLanguageByIdAsync(int languageId) => _languageRepository.GetByIdAsync(languageId);
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity, ILocalizedEntity;
        Task DeleteLocalizedPermissionNameAsync(PermissionRecord permissionRecord);
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
        private readonly ILanguageService _languageService;
        private readonly IWorkContext _workContext;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository,
            IRepository<LocalizedProperty> localizedPropertyRepository,
            ILanguageService languageService,
            IWorkContext workContext)
        {
            _resourceRepository = resourceRepository;
            _localizedPropertyRepository = localizedPropertyRepository;
            _languageService = languageService;
            _workContext = workContext;
        }

        public virtual async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0);

        /// <summary>
        /// In this stub, a key missing in the requested language falls back to the same key in the
        /// language with the lowest id. The logIfNotFound flag is also ignored, so nothing is
        /// logged. nopCommerce looks only in the requested language and logs a warning for a
        /// missing key when logIfNotFound is true.
        /// </summary>
        public virtual async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            var key = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
            var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == key && r.LanguageId == languageId)
                ?? await _resourceRepository.Table.OrderBy(r => r.LanguageId).FirstOrDefaultAsync(r => r.ResourceName == key);
            if (resource != null)
                return resource.ResourceValue;

            return !string.IsNullOrEmpty(defaultValue) ? defaultValue : returnEmptyIfNotFound ? string.Empty : resourceKey;
        }

        public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var language in await _languageService.GetAllLanguagesAsync(true))
            {
                if (languageId.HasValue && language.Id != languageId)
                    continue;

                foreach (var (name, value) in resources)
                {
                    var key = name.Trim().ToLowerInvariant();
                    var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == key && r.LanguageId == language.Id);
                    if (resource == null)
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = key, ResourceValue = value }, false);
                    else
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource, false);
                    }
                }
            }
        }

        public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
            var resources = await _resourceRepository.Table
                .Where(r => r.ResourceName.StartsWith(prefix) && (!languageId.HasValue || r.LanguageId == languageId)).ToListAsync();
            await _resourceRepository.DeleteAsync(resources, false);
        }

        public virtual async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity, ILocalizedEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            var key = ((MemberExpression)keySelector.Body).Member.Name;
            var keyGroup = entity.GetType().Name;
            var language = languageId ?? (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
            var result = default(TPropType);

            if (language > 0 && (!ensureTwoPublishedLanguages || (await _languageService.GetAllLanguagesAsync()).Count > 1))
            {
                var value = (await _localizedPropertyRepository.Table.FirstOrDefaultAsync(lp => lp.EntityId == entity.Id
                    && lp.LanguageId == language && lp.LocaleKeyGroup == keyGroup && lp.LocaleKey == key))?.LocaleValue;
                if (!string.IsNullOrEmpty(value))
                    result = (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(value);
            }

            if (returnDefaultValue && (result == null || result is string { Length: 0 }))
                result = keySelector.Compile()(entity);

            return result;
        }

        public virtual async Task DeleteLocalizedPermissionNameAsync(PermissionRecord permissionRecord) =>
            await DeleteLocaleResourcesAsync($"Permission.{permissionRecord.SystemName}");
    }

    public interface ILocalizedEntityService
    {
        Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId) where T : BaseEntity, ILocalizedEntity;
    }

    public class LocalizedEntityService : ILocalizedEntityService
    {
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;

        public LocalizedEntityService(IRepository<LocalizedProperty> localizedPropertyRepository)
        {
            _localizedPropertyRepository = localizedPropertyRepository;
        }

        public virtual async Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId) where T : BaseEntity, ILocalizedEntity
        {
            var key = ((MemberExpression)keySelector.Body).Member.Name;
            var keyGroup = entity.GetType().Name;
            var property = await _localizedPropertyRepository.Table.FirstOrDefaultAsync(lp => lp.EntityId == entity.Id
                && lp.LanguageId == languageId && lp.LocaleKeyGroup == keyGroup && lp.LocaleKey == key);

            if (string.IsNullOrWhiteSpace(localeValue))
            {
                if (property != null)
                    await _localizedPropertyRepository.DeleteAsync(property);
            }
            else if (property == null)
                await _localizedPropertyRepository.InsertAsync(new LocalizedProperty
                {
                    EntityId = entity.Id, LanguageId = languageId, LocaleKeyGroup = keyGroup, LocaleKey = key, LocaleValue = localeValue
                });
            else
            {
                property.LocaleValue = localeValue;
                await _localizedPropertyRepository.UpdateAsync(property);
            }
        }
    }
}

namespace Nop.Services.Seo
{
    public interface IUrlRecordService
    {
        Task<string> GetSeNameAsync<T>(T entity, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where T : BaseEntity, ISlugSupported;
        Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported;
        Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported;
        Task<UrlRecord> GetBySlugAsync(string slug);
        Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId);
    }

    public class UrlRecordService : IUrlRecordService
    {
        private readonly IRepository<UrlRecord> _urlRecordRepository;
        private readonly ILanguageService _languageService;
        private readonly IWorkContext _workContext;

        public UrlRecordService(IRepository<UrlRecord> urlRecordRepository, ILanguageService languageService, IWorkContext workContext)
        {
            _urlRecordRepository = urlRecordRepository;
            _languageService = languageService;
            _workContext = workContext;
        }

        /// <summary>Lower case, letters, digits and dashes only</summary>
        public static string GetSeName(string name)
        {
            var text = Regex.Replace((name ?? string.Empty).Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD), @"\p{Mn}", string.Empty);
            text = Regex.Replace(text, "[^a-z0-9-]+", "-");
            return Regex.Replace(text, "-{2,}", "-").Trim('-');
        }

        public virtual async Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId) =>
            (await _urlRecordRepository.Table.FirstOrDefaultAsync(ur => ur.EntityId == entityId && ur.EntityName == entityName && ur.LanguageId == languageId && ur.IsActive))?.Slug ?? string.Empty;

        public virtual async Task<UrlRecord> GetBySlugAsync(string slug) =>
            string.IsNullOrEmpty(slug) ? null : await _urlRecordRepository.Table.OrderByDescending(ur => ur.IsActive).ThenBy(ur => ur.Id).FirstOrDefaultAsync(ur => ur.Slug == slug);

        public virtual async Task<string> GetSeNameAsync<T>(T entity, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where T : BaseEntity, ISlugSupported
        {
            ArgumentNullException.ThrowIfNull(entity);
            var entityName = entity.GetType().Name;
            var language = languageId ?? (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
            var result = string.Empty;
            if (language > 0 && (!ensureTwoPublishedLanguages || (await _languageService.GetAllLanguagesAsync()).Count > 1))
                result = await GetActiveSlugAsync(entity.Id, entityName, language);

            if (string.IsNullOrEmpty(result) && returnDefaultValue)
                result = await GetActiveSlugAsync(entity.Id, entityName, 0);

            return result;
        }

        /// <summary>
        /// This stub neither cuts the name to the search engine name length limit nor avoids the
        /// reserved slugs listed in the SEO settings. nopCommerce does both before the numbering
        /// loop.
        /// </summary>
        public virtual async Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported
        {
            if (string.IsNullOrWhiteSpace(seName) && !string.IsNullOrWhiteSpace(name))
                seName = name;
            seName = GetSeName(seName);
            if (string.IsNullOrEmpty(seName))
            {
                if (!ensureNotEmpty)
                    return seName;
                seName = entity.Id.ToString();
            }

            var entityName = entity.GetType().Name;
            var candidate = seName;
            for (var i = 2; ; i++)
            {
                var record = await GetBySlugAsync(candidate);
                if (record == null || (record.EntityId == entity.Id && record.EntityName == entityName))
                    return candidate;
                candidate = $"{seName}-{i}";
            }
        }

        public virtual async Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported
        {
            var entityName = entity.GetType().Name;
            var records = await _urlRecordRepository.Table.Where(ur => ur.EntityId == entity.Id && ur.EntityName == entityName && ur.LanguageId == languageId).ToListAsync();
            var active = records.FirstOrDefault(ur => ur.IsActive);

            if (string.IsNullOrWhiteSpace(slug))
            {
                if (active != null)
                {
                    active.IsActive = false;
                    await _urlRecordRepository.UpdateAsync(active);
                }
                return;
            }

            if (active != null && active.Slug.Equals(slug, StringComparison.InvariantCultureIgnoreCase))
                return;

            if (active != null)
            {
                active.IsActive = false;
                await _urlRecordRepository.UpdateAsync(active);
            }

            var existing = records.FirstOrDefault(ur => ur.Slug.Equals(slug, StringComparison.InvariantCultureIgnoreCase));
            if (existing != null)
            {
                existing.IsActive = true;
                await _urlRecordRepository.UpdateAsync(existing);
            }
            else
                await _urlRecordRepository.InsertAsync(new UrlRecord { EntityId = entity.Id, EntityName = entityName, Slug = slug, LanguageId = languageId, IsActive = true });
        }
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionProvider
    {
        IEnumerable<PermissionRecord> GetPermissions();
        HashSet<(string systemRoleName, PermissionRecord[] permissions)> GetDefaultPermissions();
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord AccessAdminPanel = new() { Name = "Access admin area", SystemName = "AccessAdminPanel", Category = "Standard" };
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
        Task InstallPermissionsAsync(IPermissionProvider permissionProvider);
    }

    public class PermissionService : IPermissionService
    {
        private readonly IRepository<PermissionRecord> _permissionRecordRepository;
        private readonly IRepository<PermissionRecordCustomerRoleMapping> _mappingRepository;
        private readonly ICustomerService _customerService;
        private readonly IWorkContext _workContext;

        public PermissionService(IRepository<PermissionRecord> permissionRecordRepository,
            IRepository<PermissionRecordCustomerRoleMapping> mappingRepository,
            ICustomerService customerService,
            IWorkContext workContext)
        {
            _permissionRecordRepository = permissionRecordRepository;
            _mappingRepository = mappingRepository;
            _customerService = customerService;
            _workContext = workContext;
        }

        public virtual async Task<bool> AuthorizeAsync(PermissionRecord permission)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (permission == null || customer == null)
                return false;

            var roleIds = await _customerService.GetCustomerRoleIdsAsync(customer);
            var query = from pr in _permissionRecordRepository.Table
                        join m in _mappingRepository.Table on pr.Id equals m.PermissionRecordId
                        where pr.SystemName == permission.SystemName && roleIds.Contains(m.CustomerRoleId)
                        select pr.Id;
            return await query.AnyAsync();
        }

        public virtual async Task InstallPermissionsAsync(IPermissionProvider permissionProvider)
        {
            var roles = await _customerService.GetAllCustomerRolesAsync(true);
            foreach (var permission in permissionProvider.GetPermissions())
            {
                if (await _permissionRecordRepository.Table.AnyAsync(pr => pr.SystemName == permission.SystemName))
                    continue;

                var record = new PermissionRecord { Name = permission.Name, SystemName = permission.SystemName, Category = permission.Category };
                await _permissionRecordRepository.InsertAsync(record);

                foreach (var (roleName, permissions) in permissionProvider.GetDefaultPermissions())
                {
                    // In this stub, a role named in the defaults that does not exist is skipped,
                    // and no localized permission name is saved. nopCommerce creates the missing
                    // role and saves the permission's localized name during install.
                    var role = roles.FirstOrDefault(r => r.SystemName == roleName);
                    if (role != null && permissions.Any(p => p.SystemName == permission.SystemName))
                        await _mappingRepository.InsertAsync(new PermissionRecordCustomerRoleMapping { PermissionRecordId = record.Id, CustomerRoleId = role.Id });
                }
            }
        }
    }

    public interface IAclService
    {
        Task<IQueryable<TEntity>> ApplyAcl<TEntity>(IQueryable<TEntity> query, Customer customer) where TEntity : BaseEntity, IAclSupported;
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported;
        Task<IList<AclRecord>> GetAclRecordsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported;
        Task InsertAclRecordAsync<TEntity>(TEntity entity, int customerRoleId) where TEntity : BaseEntity, IAclSupported;
        Task DeleteAclRecordAsync(AclRecord aclRecord);
        Task<int[]> GetCustomerRoleIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported;
    }

    public class AclService : IAclService
    {
        private readonly IRepository<AclRecord> _aclRecordRepository;
        private readonly ICustomerService _customerService;
        private readonly IWorkContext _workContext;

        public AclService(IRepository<AclRecord> aclRecordRepository, ICustomerService customerService, IWorkContext workContext)
        {
            _aclRecordRepository = aclRecordRepository;
            _customerService = customerService;
            _workContext = workContext;
        }

        public virtual async Task<IQueryable<TEntity>> ApplyAcl<TEntity>(IQueryable<TEntity> query, Customer customer) where TEntity : BaseEntity, IAclSupported
        {
            var roleIds = await _customerService.GetCustomerRoleIdsAsync(customer);
            var entityName = typeof(TEntity).Name;
            return query.Where(entity => !entity.SubjectToAcl || _aclRecordRepository.Table.Any(acl =>
                acl.EntityName == entityName && acl.EntityId == entity.Id && roleIds.Contains(acl.CustomerRoleId)));
        }

        public virtual async Task<bool> AuthorizeAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported
        {
            if (entity == null)
                return false;
            if (!entity.SubjectToAcl)
                return true;

            var roleIds = await _customerService.GetCustomerRoleIdsAsync(await _workContext.GetCurrentCustomerAsync());
            return (await GetCustomerRoleIdsWithAccessAsync(entity)).Any(roleIds.Contains);
        }

        public virtual async Task<IList<AclRecord>> GetAclRecordsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported
        {
            var entityName = entity.GetType().Name;
            return await _aclRecordRepository.Table.Where(acl => acl.EntityId == entity.Id && acl.EntityName == entityName).ToListAsync();
        }

        public virtual async Task<int[]> GetCustomerRoleIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported =>
            (await GetAclRecordsAsync(entity)).Select(acl => acl.CustomerRoleId).ToArray();

        public virtual Task InsertAclRecordAsync<TEntity>(TEntity entity, int customerRoleId) where TEntity : BaseEntity, IAclSupported =>
            _aclRecordRepository.InsertAsync(new AclRecord { EntityId = entity.Id, EntityName = entity.GetType().Name, CustomerRoleId = customerRoleId });

        public virtual Task DeleteAclRecordAsync(AclRecord aclRecord) => _aclRecordRepository.DeleteAsync(aclRecord);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public virtual async Task<IList<Store>> GetAllStoresAsync() =>
            await _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListAsync();
    }

    public interface IStoreMappingService
    {
        Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported;
        Task<IList<StoreMapping>> GetStoreMappingsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported;
        Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
        Task DeleteStoreMappingAsync(StoreMapping storeMapping);
        Task<int[]> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported;
    }

    public class StoreMappingService : IStoreMappingService
    {
        private readonly IRepository<StoreMapping> _storeMappingRepository;
        private readonly IStoreContext _storeContext;

        public StoreMappingService(IRepository<StoreMapping> storeMappingRepository, IStoreContext storeContext)
        {
            _storeMappingRepository = storeMappingRepository;
            _storeContext = storeContext;
        }

        public virtual Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
        {
            if (storeId == 0)
                return Task.FromResult(query);

            var entityName = typeof(TEntity).Name;
            return Task.FromResult(query.Where(entity => !entity.LimitedToStores || _storeMappingRepository.Table.Any(sm =>
                sm.EntityName == entityName && sm.EntityId == entity.Id && sm.StoreId == storeId)));
        }

        public virtual async Task<bool> AuthorizeAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported
        {
            if (entity == null)
                return false;
            if (!entity.LimitedToStores)
                return true;

            var store = await _storeContext.GetCurrentStoreAsync();
            return (await GetStoresIdsWithAccessAsync(entity)).Contains(store.Id);
        }

        public virtual async Task<IList<StoreMapping>> GetStoreMappingsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported
        {
            var entityName = entity.GetType().Name;
            return await _storeMappingRepository.Table.Where(sm => sm.EntityId == entity.Id && sm.EntityName == entityName).ToListAsync();
        }

        public virtual async Task<int[]> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported =>
            (await GetStoreMappingsAsync(entity)).Select(sm => sm.StoreId).ToArray();

        public virtual Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported =>
            _storeMappingRepository.InsertAsync(new StoreMapping { EntityId = entity.Id, EntityName = entity.GetType().Name, StoreId = storeId });

        public virtual Task DeleteStoreMappingAsync(StoreMapping storeMapping) => _storeMappingRepository.DeleteAsync(storeMapping);
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false);
        Task<int[]> GetCustomerRoleIdsAsync(Customer customer, bool showHidden = false);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName);
        Task<bool> IsGuestAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _mappingRepository;

        public CustomerService(IRepository<CustomerRole> customerRoleRepository, IRepository<CustomerCustomerRoleMapping> mappingRepository)
        {
            _customerRoleRepository = customerRoleRepository;
            _mappingRepository = mappingRepository;
        }

        public virtual async Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false) =>
            await _customerRoleRepository.Table.Where(r => showHidden || r.Active).OrderBy(r => r.Name).ToListAsync();

        public virtual async Task<int[]> GetCustomerRoleIdsAsync(Customer customer, bool showHidden = false)
        {
            if (customer == null)
                return Array.Empty<int>();

            var query = from m in _mappingRepository.Table
                        join r in _customerRoleRepository.Table on m.CustomerRoleId equals r.Id
                        where m.CustomerId == customer.Id && (showHidden || r.Active)
                        select r.Id;
            return (await query.ToListAsync()).ToArray();
        }

        public virtual async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName)
        {
            var roleIds = await GetCustomerRoleIdsAsync(customer);
            return await _customerRoleRepository.Table.AnyAsync(r => r.SystemName == customerRoleSystemName && roleIds.Contains(r.Id));
        }

        public virtual Task<bool> IsGuestAsync(Customer customer) => IsInCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName);
    }

    public interface ICustomerActivityService
    {
        Task<ActivityLog> InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null);
    }

    public class CustomerActivityService : ICustomerActivityService
    {
        private readonly IRepository<ActivityLog> _activityLogRepository;
        private readonly IWorkContext _workContext;

        public CustomerActivityService(IRepository<ActivityLog> activityLogRepository, IWorkContext workContext)
        {
            _activityLogRepository = activityLogRepository;
            _workContext = workContext;
        }

        /// <summary>
        /// This stub always inserts a row and records no IP address. nopCommerce first looks up the
        /// activity log type by its keyword and returns null without writing when that type is
        /// missing or disabled.
        /// </summary>
        public virtual async Task<ActivityLog> InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null)
        {
            var activity = new ActivityLog
            {
                ActivityLogTypeSystemKeyword = systemKeyword,
                EntityId = entity?.Id,
                EntityName = entity?.GetType().Name,
                CustomerId = (await _workContext.GetCurrentCustomerAsync())?.Id ?? 0,
                Comment = comment,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _activityLogRepository.InsertAsync(activity);
            return activity;
        }
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<Core.Domain.Common.GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<Core.Domain.Common.GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var keyGroup = entity.GetType().Name;
            var attribute = await _genericAttributeRepository.Table.FirstOrDefaultAsync(ga =>
                ga.EntityId == entity.Id && ga.KeyGroup == keyGroup && ga.Key == key && ga.StoreId == storeId);
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);

            // In this stub, a new attribute is inserted even when its text is null or empty.
            // nopCommerce inserts only a non-empty value and writes nothing otherwise.
            if (attribute == null)
                await _genericAttributeRepository.InsertAsync(new Core.Domain.Common.GenericAttribute { EntityId = entity.Id, KeyGroup = keyGroup, Key = key, Value = text, StoreId = storeId });
            else if (string.IsNullOrEmpty(text))
                await _genericAttributeRepository.DeleteAsync(attribute);
            else
            {
                attribute.Value = text;
                await _genericAttributeRepository.UpdateAsync(attribute);
            }
        }
    }

    /// <summary>Postal addresses are not part of this host</summary>
    public interface IAddressService
    {
    }

    public class AddressService : IAddressService
    {
    }
}

namespace Nop.Services.Affiliates
{
    /// <summary>Affiliates are not part of this host</summary>
    public interface IAffiliateService
    {
    }

    public class AffiliateService : IAffiliateService
    {
    }
}

namespace Nop.Services.Orders
{
    /// <summary>Orders are not part of this host</summary>
    public interface IOrderService
    {
    }

    public class OrderService : IOrderService
    {
    }
}

namespace Nop.Services.Logging
{
    /// <summary>
    /// Only two levels are defined in this stub. nopCommerce's LogLevel also has Debug (10),
    /// Information (20) and Fatal (50).
    /// </summary>
    public enum LogLevel
    {
        Warning = 30,
        Error = 40
    }

    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        /// <summary>
        /// This stub writes a row on every call. nopCommerce's logger skips messages that match its
        /// ignore list, and it also records the IP address, page URL and referrer URL.
        /// </summary>
        protected virtual Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null) =>
            _logRepository.InsertAsync(new Log
            {
                LogLevelId = (int)logLevel, ShortMessage = shortMessage, FullMessage = fullMessage, CustomerId = customer?.Id, CreatedOnUtc = DateTime.UtcNow
            }, false);

        public virtual Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);

        public virtual Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>Users see times in the server's local time zone</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        /// <summary>
        /// This stub uses the server's local zone for every user and returns non-UTC input
        /// unchanged. nopCommerce converts into the current customer's chosen time zone, or the
        /// store's default time zone.
        /// </summary>
        public virtual Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) =>
            Task.FromResult(sourceDateTimeKind == DateTimeKind.Utc ? DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime() : dt);
    }
}

namespace Nop.Services.Html
{
    public interface IHtmlFormatter
    {
        string FormatText(string text, bool stripTags, bool convertPlainTextToHtml, bool allowHtml, bool allowBBCode, bool resolveLinks, bool addNoFollowTag);
    }

    public class HtmlFormatter : IHtmlFormatter
    {
        /// <summary>
        /// The allowBBCode, resolveLinks and addNoFollowTag flags are ignored in this stub.
        /// nopCommerce formats BBCode, turns URLs into links and adds nofollow to links when those
        /// flags are set.
        /// </summary>
        public virtual string FormatText(string text, bool stripTags, bool convertPlainTextToHtml, bool allowHtml, bool allowBBCode, bool resolveLinks, bool addNoFollowTag)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            if (stripTags)
                text = Regex.Replace(text, "<[^>]*>", string.Empty);
            if (!allowHtml)
                text = System.Net.WebUtility.HtmlEncode(text);
            if (convertPlainTextToHtml)
                text = text.Replace("\r\n", "<br />").Replace("\n", "<br />");
            return text;
        }
    }
}
