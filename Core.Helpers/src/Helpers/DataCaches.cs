/*
 * Two caches for item data: DataCache evicts cached item view models from an injected cache
 * strategy by key, and DataCachItemEs keeps item documents fetched from the Elasticsearch items
 * index in memory by id, so repeated reads in one run skip the network. Entries in DataCachItemEs
 * never expire on their own; ClearCache must be called between runs or documents read earlier are
 * returned after they have changed.
 */
using System.Collections.Concurrent;
using Core.Db.Data;
using Core.Db.ElasticSearch;
using Core.Helpers.ElasticSearch;

namespace Core.Helpers.Helpers
{
    public interface IDataCache
    {
        void InvalidateItemViewModels(IEnumerable<long> itemIds);
    }

    public class DataCache : IDataCache
    {
        private readonly ICacheStrategy _cacheStrategy;

        public DataCache(ICacheStrategy cacheStrategy)
        {
            _cacheStrategy = cacheStrategy;
        }

        /// <summary>
        /// Drops the cached view model of each item, so that it is built again from its new values.
        /// </summary>
        public void InvalidateItemViewModels(IEnumerable<long> itemIds)
        {
            foreach (var itemId in itemIds)
            {
                // The key is ItemViewModel_ followed by the id, e.g. ItemViewModel_42, and must
                // match the key the cache entry was stored under or nothing is removed.
                _cacheStrategy.Remove($"ItemViewModel_{itemId}");
            }
        }
    }

    public interface IDataCachItemEs
    {
        Task<ItemViewModelES> GetItem(long itemId);
        void ClearCache();
    }

    /// <summary>
    /// Keeps the item documents read during one run by id; ClearCache ends the run.
    /// </summary>
    public class DataCachItemEs : IDataCachItemEs
    {
        private readonly ConcurrentDictionary<long, ItemViewModelES> _items = new ConcurrentDictionary<long, ItemViewModelES>();
        private readonly IEsHelper _esHelper;
        private readonly IElasticSearchConfig _elasticSearchConfig;

        public DataCachItemEs(IEsHelper esHelper, IElasticSearchConfig elasticSearchConfig)
        {
            _esHelper = esHelper;
            _elasticSearchConfig = elasticSearchConfig;
        }

        public async Task<ItemViewModelES> GetItem(long itemId)
        {
            if (!_items.TryGetValue(itemId, out var item))
            {
                var result = await _esHelper.Send(HttpMethod.Get, $"/{_elasticSearchConfig.ItemsIndex}/_doc/{itemId}", null);
                // The stored document sits under _source; a GET of an id that does not exist gets
                // a failing HTTP status, so Send throws and nothing is cached for that id.
                item = _items[itemId] = result["_source"].ToObject<ItemViewModelES>();
            }
            return item;
        }

        public void ClearCache()
        {
            _items.Clear();
        }
    }
}
