/*
 * Applies one batch of a mass item update: either the same action fields to every item, or a
 * form's custom data merged into each item's existing data for that form, both sent as one bulk
 * partial update to the items index. The custom data path reads each item through DataCachItemEs,
 * so that cache must be cleared between runs, and after the bulk write it records one history row
 * per item in the database. Each history write opens its own context from the factory and disposes
 * it when done.
 */
using Core.Db;
using Core.Db.ElasticSearch;
using Core.Db.Models;
using Core.Db.Mongo;
using Core.Helpers.ElasticSearch;

namespace Core.Helpers.Helpers
{
    public interface IItemMassUpdateByQueryHelper
    {
        Task CreateMassItemUpdateIterations(List<long> itemIds, ItemMassUpdateActionsViewModel itemActions, long organizationId);
        Task SetItemHistory(List<long> itemIds, long organizationId, long officeId, long userId);
        Task CreateMassCustomDataUpdateIterations(List<long> itemIds, FormDatumMongo formDatum, long userId,
            IEnumerable<string> nonUpdatedFormFields, bool overwriteForm);
    }

    public class ItemMassUpdateByQueryHelper : IItemMassUpdateByQueryHelper
    {
        private readonly IEsUpdateHelper<ItemViewModelES> _esUpdateHelper;
        private readonly IDataCachItemEs _dataCachItemEs;
        private readonly IElasticSearchConfig _elasticSearchConfig;
        private readonly Func<TrackerContext> _dbFactory;

        public ItemMassUpdateByQueryHelper(IEsUpdateHelper<ItemViewModelES> esUpdateHelper, IDataCachItemEs dataCachItemEs,
            IElasticSearchConfig elasticSearchConfig, Func<TrackerContext> dbFactory)
        {
            _esUpdateHelper = esUpdateHelper;
            _dataCachItemEs = dataCachItemEs;
            _elasticSearchConfig = elasticSearchConfig;
            _dbFactory = dbFactory;
        }

        /// <summary>
        /// Sets the action fields on every item.
        /// </summary>
        public async Task CreateMassItemUpdateIterations(List<long> itemIds, ItemMassUpdateActionsViewModel itemActions, long organizationId)
        {
            // Every id maps to the same Fields object, so all items get identical values; a
            // duplicate id in itemIds makes ToDictionary throw before anything is sent.
            await _esUpdateHelper.UpdatePartial(_elasticSearchConfig.ItemsIndex,
                itemIds.ToDictionary(itemId => itemId, itemId => (object)itemActions.Fields));
        }

        /// <summary>
        /// Adds one history row per item.
        /// </summary>
        public async Task SetItemHistory(List<long> itemIds, long organizationId, long officeId, long userId)
        {
            using var db = _dbFactory();
            // One timestamp is taken before the rows are built, so every row of the batch has the
            // same Date.
            var date = DateTime.UtcNow;
            db.ItemHistories.AddRange(itemIds.Select(itemId => new ItemHistory
            {
                ItemId = itemId, OrganizationId = organizationId, OfficeId = officeId, UserId = userId, Date = date
            }));
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Writes formDatum into each item's datum for its form. A field named in nonUpdatedFormFields
        /// stays as it is; any other is set when overwriteForm is true or the item has no value for it.
        /// </summary>
        public async Task CreateMassCustomDataUpdateIterations(List<long> itemIds, FormDatumMongo formDatum, long userId,
            IEnumerable<string> nonUpdatedFormFields, bool overwriteForm)
        {
            var documents = new Dictionary<long, object>();
            foreach (var itemId in itemIds)
            {
                var item = await _dataCachItemEs.GetItem(itemId);
                FormDatumMongo itemDatum = null;
                // An item with no FormData, or no entry for this form, leaves itemDatum null, and
                // the merge starts from an empty dictionary.
                item.FormData?.TryGetValue(formDatum.FormId, out itemDatum);
                var data = itemDatum?.Data ?? new Dictionary<string, object>();
                // A null nonUpdatedFormFields excludes nothing, because the null-conditional call
                // yields null, which is not true.
                foreach (var field in formDatum.Data.Where(f => nonUpdatedFormFields?.Contains(f.Key) != true))
                {
                    // With overwriteForm false a field is set only when its key is absent or holds
                    // null; e.g. existing {a:1, b:null} and incoming {a:2, b:3, c:4} give {a:1,
                    // b:3, c:4}, and with overwriteForm true give {a:2, b:3, c:4}.
                    if (overwriteForm || data.GetValueOrDefault(field.Key) == null)
                    {
                        data[field.Key] = field.Value;
                    }
                }

                // Form id, organization, office and Active come from the request's datum, not from
                // the item's old datum.
                var datum = new FormDatumMongo
                {
                    FormId = formDatum.FormId, Data = data, OrganizationId = formDatum.OrganizationId,
                    OfficeId = formDatum.OfficeId, Active = formDatum.Active
                };
                // The partial document holds only this form's key under FormData, so the merge
                // keeps the item's data for other forms.
                documents[itemId] = new { FormData = new Dictionary<string, FormDatumMongo> { [formDatum.FormId] = datum } };
            }

            await _esUpdateHelper.UpdatePartial(_elasticSearchConfig.ItemsIndex, documents);
            // History is written only after the bulk update succeeds; a failing bulk update throws
            // first and adds no rows, and the organization and office ids come from formDatum.
            await SetItemHistory(itemIds, formDatum.OrganizationId, formDatum.OfficeId, userId);
        }
    }
}
