// Stand-in for GALREVAN.Framework (the maker's framework, not served by any registry):
// the cache that the repositories read through, and one implementation over IMemoryCache.
// Nothing in the library registers it; the host does.
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory);
        void Remove(string key);
    }

    public class MemoryCacheService : ICacheService
    {
        private readonly IMemoryCache _memoryCache;

        public MemoryCacheService(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// A null result is not cached, so a record saved later is found.
        /// </summary>
        public async Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory)
        {
            if (_memoryCache.TryGetValue(key, out T? value))
            {
                return value!;
            }
            value = await factory();
            if (value != null)
            {
                _memoryCache.Set(key, value);
            }
            return value;
        }

        public void Remove(string key)
        {
            _memoryCache.Remove(key);
        }
    }
}
