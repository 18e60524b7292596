// Stand-in of nopCommerce's Nop.Core basics (entities, paged lists, contexts, file provider, engine context), written from the plugin's calls.
using System.Collections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int TotalPages { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            TotalPages = (int)Math.Ceiling(TotalCount / (double)pageSize);
            PageIndex = pageIndex;
            PageSize = pageSize;
            AddRange(totalCount != null ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages { get; }
        public bool HasPreviousPage => PageIndex > 0;
        public bool HasNextPage => PageIndex + 1 < TotalPages;
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Vendor> GetCurrentVendorAsync();
        Task<Language> GetWorkingLanguageAsync();
        Task SetWorkingLanguageAsync(Language language);
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false);
        bool IsCurrentConnectionSecured();
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public virtual string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            // Without a request this stub gives a bare slash, while nopCommerce falls back to the
            // URL of the current store.
            if (request == null)
                return "/";
            var scheme = useSsl ?? IsCurrentConnectionSecured() ? "https" : "http";
            return $"{scheme}://{request.Host}{request.PathBase}/";
        }

        public virtual string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null)
                return string.Empty;
            var url = GetStoreLocation(useSsl).TrimEnd('/') + request.Path + (includeQueryString ? request.QueryString.Value : string.Empty);
            return lowercaseUrl ? url.ToLowerInvariant() : url;
        }

        public virtual bool IsCurrentConnectionSecured() => _httpContextAccessor.HttpContext?.Request.IsHttps ?? false;
    }

    public static class MimeTypes
    {
        public const string TextCsv = "text/csv";
        public const string TextPlain = "text/plain";
        public const string TextXlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        public const string ImageJpeg = "image/jpeg";
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marker of a settings class loaded through ISettingService</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Events
{
    public class EntityInsertedEvent<T> where T : BaseEntity
    {
        public EntityInsertedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityUpdatedEvent<T> where T : BaseEntity
    {
        public EntityUpdatedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityDeletedEvent<T> where T : BaseEntity
    {
        public EntityDeletedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
    }

    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(IWebHostEnvironment environment)
        {
            _root = environment.ContentRootPath;
        }

        public virtual string MapPath(string path)
        {
            path = path.Replace("~/", string.Empty).TrimStart('/');
            return Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));
        }

        public virtual bool FileExists(string filePath) => File.Exists(filePath);
    }

    /// <summary>Gives the services of the current request, or of the application outside a request</summary>
    public class EngineContext
    {
        private readonly IServiceProvider _root;

        public EngineContext(IServiceProvider root) => _root = root;

        /// <summary>
        /// Stays null until Create is called, while nopCommerce's Current creates its engine on
        /// first read.
        /// </summary>
        public static EngineContext Current { get; private set; }

        public static void Create(IServiceProvider root) => Current = new EngineContext(root);

        private static readonly AsyncLocal<IServiceProvider> _scope = new();

        /// <summary>Makes Resolve use the services of a scope made outside a request (start-up tasks) until the result is disposed</summary>
        public static IDisposable UseScope(IServiceProvider scopeProvider)
        {
            var previous = _scope.Value;
            _scope.Value = scopeProvider;
            return new ScopeRestorer(() => _scope.Value = previous);
        }

        private sealed class ScopeRestorer(Action restore) : IDisposable
        {
            public void Dispose() => restore();
        }

        private IServiceProvider Provider =>
            _scope.Value ?? _root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? _root;

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type) => Provider.GetService(type);
    }
}
