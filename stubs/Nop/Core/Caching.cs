// Stand-in of nopCommerce's static cache (Nop.Core.Caching): keys with prefixes, kept in memory, cleared by prefix.
using System.Collections.Concurrent;

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes?.Where(prefix => !string.IsNullOrEmpty(prefix)).ToList() ?? new List<string>();
        }

        public string Key { get; protected set; }

        public List<string> Prefixes { get; protected set; }

        public int CacheTime { get; set; } = 60;

        public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
        {
            var parameters = keyObjects.Select(createCacheKeyParameters).ToArray();
            return new CacheKey(string.Format(Key, parameters), Prefixes.Select(prefix => string.Format(prefix, parameters)).ToArray())
            {
                CacheTime = CacheTime
            };
        }
    }

    public static class NopEntityCacheDefaults<TEntity> where TEntity : BaseEntity
    {
        public static string EntityTypeName => typeof(TEntity).Name.ToLowerInvariant();

        public static string Prefix => $"Nop.{EntityTypeName}.";
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    public class MemoryStaticCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (CacheKey Key, object Value, DateTime Expires)> _entries = new();

        /// <summary>
        /// Lists of ids or entities and decimals pass through unchanged in this stub, while
        /// nopCommerce hashes id lists and writes decimals in the invariant culture.
        /// </summary>
        private static object CreateParameter(object parameter) => parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            bool flag => flag.ToString().ToLowerInvariant(),
            _ => parameter
        };

        /// <summary>
        /// The key keeps its own CacheTime here, while nopCommerce sets it from the default cache
        /// time in its app settings.
        /// </summary>
        public virtual CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            cacheKey.Create(CreateParameter, cacheKeyParameters);

        public virtual async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_entries.TryGetValue(key.Key, out var entry) && entry.Expires > DateTime.UtcNow)
                return (T)entry.Value;

            var value = await acquire();
            if (value != null && key.CacheTime > 0)
                _entries[key.Key] = (key, value, DateTime.UtcNow.AddMinutes(key.CacheTime));

            return value;
        }

        public virtual Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public virtual Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _entries.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = prefixParameters?.Length > 0 ? string.Format(prefix, prefixParameters.Select(CreateParameter).ToArray()) : prefix;
            foreach (var (name, entry) in _entries)
                if (name.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)
                    || entry.Key.Prefixes.Any(keyPrefix => keyPrefix.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)))
                    _entries.TryRemove(name, out _);

            return Task.CompletedTask;
        }
    }
}
