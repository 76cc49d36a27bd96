using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;

namespace Core.Db.Data
{
    public interface ICacheStrategy
    {
        void Remove(string key);
    }

    /// <summary>
    /// Keeps the cache in this process only.
    /// </summary>
    public class SingleServerMemoryCacheStrategy : ICacheStrategy
    {
        private readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        public void Remove(string key)
        {
            _cache.Remove(key);
        }
    }

    /// <summary>
    /// Keeps the cache in the registered IDistributedCache (Redis or SQL Server).
    /// </summary>
    public class DistributedDataCacheStrategy : ICacheStrategy
    {
        private readonly IDistributedCache _cache;

        public DistributedDataCacheStrategy(IDistributedCache cache)
        {
            _cache = cache;
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
        }
    }
}
