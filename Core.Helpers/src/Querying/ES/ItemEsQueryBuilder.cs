using Core.Db.ElasticSearch;
using Core.Db.Mongo;
using Core.Helpers.ElasticSearch;
using Core.Helpers.GeneralViewModels;
using Newtonsoft.Json;

namespace Core.Helpers.Querying.ES
{
    public interface IEsQueryBuilder<T>
    {
        /// <summary>
        /// One page of a scroll: the items, the total hit count and the scroll id to continue with.
        /// </summary>
        Task<(List<T>, long, string)> PerformSearchScroll(SearchViewModel search, long organizationId);
    }

    /// <summary>
    /// Finds the items of a search that an action must leave alone.
    /// </summary>
    public interface IItemActionQuery
    {
        Task<long> CountUnsuitableTransactionItems(SearchViewModel search, long organizationId);
        void ExcludeUnsuitableTransactionItems(SearchViewModel search);
    }

    /// <summary>
    /// Searches the items index for an organization's items that hold every filter of a search.
    /// A disposed item is unsuitable for a transaction.
    /// </summary>
    public class ItemEsQueryBuilder : IEsQueryBuilder<ItemViewModelList>, IItemActionQuery
    {
        private const string DisposedField = "Disposed";
        private readonly IEsHelper _esHelper;
        private readonly IElasticSearchConfig _elasticSearchConfig;

        public ItemEsQueryBuilder(IEsHelper esHelper, IElasticSearchConfig elasticSearchConfig)
        {
            _esHelper = esHelper;
            _elasticSearchConfig = elasticSearchConfig;
        }

        /// <summary>
        /// Without a scroll id, opens a scroll of PageSize on the items index; with one, continues it.
        /// </summary>
        public async Task<(List<ItemViewModelList>, long, string)> PerformSearchScroll(SearchViewModel search, long organizationId)
        {
            var result = string.IsNullOrEmpty(search.ScrollId)
                ? await _esHelper.Send(HttpMethod.Post, $"/{_elasticSearchConfig.ItemsIndex}/_search?scroll={search.ScrollTimeOut}",
                    JsonConvert.SerializeObject(new { size = search.PageSize, query = BuildQuery(search, organizationId) }))
                : await _esHelper.Send(HttpMethod.Post, "/_search/scroll",
                    JsonConvert.SerializeObject(new { scroll = search.ScrollTimeOut, scroll_id = search.ScrollId }));

            var items = result["hits"]["hits"].Select(hit => hit["_source"].ToObject<ItemViewModelList>()).ToList();
            return (items, (long)result["hits"]["total"]["value"], (string)result["_scroll_id"]);
        }

        /// <summary>
        /// Counts the disposed items of the search. The search is changed by the count.
        /// </summary>
        public async Task<long> CountUnsuitableTransactionItems(SearchViewModel search, long organizationId)
        {
            search.Filters[DisposedField] = true;
            var result = await _esHelper.Send(HttpMethod.Post, $"/{_elasticSearchConfig.ItemsIndex}/_count",
                JsonConvert.SerializeObject(new { query = BuildQuery(search, organizationId) }));
            return (long)result["count"];
        }

        public void ExcludeUnsuitableTransactionItems(SearchViewModel search)
        {
            search.Filters[DisposedField] = false;
        }

        private static object BuildQuery(SearchViewModel search, long organizationId)
        {
            var filter = search.Filters
                .Prepend(new KeyValuePair<string, object>("OrganizationId", organizationId))
                .Select(f => new { term = new Dictionary<string, object> { [f.Key] = f.Value } });
            return new { @bool = new { filter } };
        }
    }
}
