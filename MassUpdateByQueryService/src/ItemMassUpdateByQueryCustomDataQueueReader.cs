/*
 * Runs a queued custom-data mass update. It loads the saved ItemMassUpdateQueries row, checks that
 * it is Queued, and rebuilds its search. It then scrolls through the matching items in pages of
 * 1000. Each page's item ids go to the helper that writes the form data, to view-model cache
 * invalidation and to one workflow request, and the row's status text is updated after each page.
 * After each page a separate context checks whether the row was set to Canceled. Any exception
 * marks the row Error and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Core.Db;
using Core.Db.Models;
using Core.Db.Models.Enumerations;
using Core.Services.Shared;
using Core.Helpers.Automapper;
using Core.Helpers.General;
using Core.Helpers.GeneralViewModels;
using Core.Helpers.Helpers;
using Core.Helpers.QueueAccess;
using Core.Helpers.Querying.ES;
using Core.Helpers.Querying.ListQueries;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MassUpdateByQueryService
{
    public class ItemMassUpdateByQueryCustomDataQueueReader : QueueReader<ItemMassUpdateByQueryCustomDataRequest>,
        IItemMassUpdateByQueryCustomDataQueueReader
    {
        /// <summary>
        /// Used both as the scroll page size and as the end-of-results test: any page shorter than
        /// this is treated as the last one.
        /// </summary>
        private const int BatchSize = 1000;
        /// <summary>
        /// Compared against the total hit count the search reports on every scroll page, not
        /// against the number of items processed so far.
        /// </summary>
        private const int MaxActionByQueryItems = 100000;
        private readonly IJsonConverter jsonConverter;
        private readonly Func<TrackerContext> dbFactory;
        private readonly Func<IEsQueryBuilder<Core.Db.Mongo.ItemViewModelList>> itemQueryBuilderFactory;
        private readonly IWorkflowQueueWriter workflowQueueWriter;
        private readonly IDataCache dataCache;
        private readonly IDataCachItemEs dataCachItemEs;
        private readonly IItemMassUpdateByQueryHelper itemMassUpdateHelper;
        private readonly Func<IItemActionQuery> itemTransactionQueryFactory;
        private readonly ILogger<ItemMassUpdateByQueryCustomDataQueueReader> logger;

        public ItemMassUpdateByQueryCustomDataQueueReader(
            IServiceAppSettings serviceAppSettings,
            IJsonConverter jsonConverter,
            ILogger<ItemMassUpdateByQueryCustomDataQueueReader> logger,
            Func<TrackerContext> dbFactory,
            Func<IEsQueryBuilder<Core.Db.Mongo.ItemViewModelList>> itemQueryBuilderFactory,
            IItemMassUpdateByQueryHelper itemMassUpdateHelper,
            IWorkflowQueueWriter workflowQueueWriter,
            IDataCache dataCache,
            IDataCachItemEs dataCachItemEs,
            Func<IItemActionQuery> itemTransactionQueryFactory
        ) : base(serviceAppSettings, jsonConverter, logger)
        {
            this.itemMassUpdateHelper = itemMassUpdateHelper;
            this.logger = logger;
            this.dbFactory = dbFactory;
            this.itemQueryBuilderFactory = itemQueryBuilderFactory;
            this.dataCache = dataCache;
            this.workflowQueueWriter = workflowQueueWriter;
            this.dataCachItemEs = dataCachItemEs;
            this.jsonConverter = jsonConverter;
            this.itemTransactionQueryFactory = itemTransactionQueryFactory;
        }

        /// <summary>
        /// Failures are rethrown after the row is marked, so the caller still sees the exception.
        /// The error is logged only when this call is the one that moves the row into Error.
        /// </summary>
        protected override async Task Execute(ItemMassUpdateByQueryCustomDataRequest data)
        {
            try
            {
                await PerformMassUpdate(data.MassUpdateByQueryId, data.FormDatum, data.MissingFormFields, data.OverwriteForm);
            }
            catch (Exception ex)
            {
                // A fresh context is used because the one opened in PerformMassUpdate has already
                // been disposed when the exception reaches this point.
                using (var db = dbFactory())
                {
                    var itemMassUpdateQuery = await db.ItemMassUpdateQueries.FirstAsync(i => i.Id == data.MassUpdateByQueryId);
                    if (itemMassUpdateQuery.Status != ActionByQueryStatusEnum.Error)
                    {
                        itemMassUpdateQuery.Status = ActionByQueryStatusEnum.Error;
                        itemMassUpdateQuery.StatusText = "Error";
                        await db.SaveChangesAsync();

                        logger.LogError(ex, $"Error processing itemMassUpdateByQueryCustomData id: {data.MassUpdateByQueryId}");
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Returns without changing anything when the row is missing or not Queued, so a repeated
        /// delivery of an already started request is ignored. Otherwise the order is: count skipped
        /// items, switch to InProgress, process pages, then either stop on cancel or wait for all
        /// page tasks and mark Completed.
        /// </summary>
        private async Task PerformMassUpdate(long massUpdateQueryId, Core.Db.Mongo.FormDatumMongo formDatum, IEnumerable<string> nonUpdatedFormFields, bool overwriteForm)
        {
            var sw = Stopwatch.StartNew();
            using var db = dbFactory();
            var itemQueryBuilder = itemQueryBuilderFactory();
            var itemTransactionQuery = itemTransactionQueryFactory();

            var massUpdateByQuery =
                await db.ItemMassUpdateQueries.FirstOrDefaultAsync(i => i.Id == massUpdateQueryId);

            if (massUpdateByQuery == null)
            {
                logger.LogWarning($"Item Mass Update By Query: {massUpdateQueryId} not found.");
                return;
            }

            if (massUpdateByQuery.Status != ActionByQueryStatusEnum.Queued)
            {
                logger.LogWarning($"Item Mass Update By Query {massUpdateQueryId} not in queued status");
                return;
            }

            // The saved query is deserialized twice, so the count call gets its own object and
            // cannot change searchVm. The exclusion filter is added only to searchVm.
            var searchVm = jsonConverter.ConvertToModel<SearchViewModel>(massUpdateByQuery.Query);
            var searchVmCountCopy = jsonConverter.ConvertToModel<SearchViewModel>(massUpdateByQuery.Query);

            var skipped = await itemTransactionQuery.CountUnsuitableTransactionItems(searchVmCountCopy, massUpdateByQuery.OrganizationId);
            if (skipped > 0)
            {
                itemTransactionQuery.ExcludeUnsuitableTransactionItems(searchVm);
            }

            // PageNumber is not sent as a page offset here; it only feeds the progress text.
            // Paging advances through ScrollId.
            searchVm.UseScroll = true;
            searchVm.ScrollId = String.Empty; // ensure a fresh start
            searchVm.PageNumber = 1;
            searchVm.PageSize = BatchSize;
            searchVm.ScrollTimeOut = "5m";

            // This is saved before the loop, so a second delivery of the same request fails the
            // Queued check and returns.
            massUpdateByQuery.Status = ActionByQueryStatusEnum.InProgress;
            massUpdateByQuery.StatusText = "In Progress";
            await db.SaveChangesAsync();
            var done = false;
            long totalCount = 0;
            // Holds the helper update tasks and the cache invalidation tasks, which run while
            // later pages are fetched. They are awaited together after the loop.
            var tsks = new List<Task>();

            while (!done)
            {
                var sw2 = Stopwatch.StartNew();

                // Item1 is the page of items, Item2 the total hit count and Item3 the scroll id
                // for the next call.
                var results = await itemQueryBuilder.PerformSearchScroll(searchVm, massUpdateByQuery.OrganizationId);
                searchVm.ScrollId = results.Item3;

                // The run fails, and so ends in Error, before touching any item when the match count
                // exceeds 100000.
                if (results.Item2 > MaxActionByQueryItems)
                {
                    logger.LogWarning($"Max items to update by query is {MaxActionByQueryItems}");
                    throw new InvalidOperationException($"Max items to update by query is {MaxActionByQueryItems}");
                }

                // haven't gotten full batch back, we're done
                if (results.Item1.Count != BatchSize)
                {
                    // The short page is still processed. With 2500 hits the pages hold 1000, 1000
                    // and 500, and the third sets done. With exactly 2000 hits, a third empty page
                    // hits the break below.
                    done = true;
                }

                if (results.Item1.Count == 0)
                {
                    break;
                }

                // The total is taken from the first non-empty page and then kept, even if later
                // pages report a different count.
                if (totalCount == 0)
                {
                    totalCount = results.Item2;
                }
                logger.LogInformation("func: {func} {ms}", "PerformSearchScroll", sw2.ElapsedMilliseconds);
                sw2.Restart();
                List<long> itemIds = results.Item1.Select(x => x.Id).ToList();

                // The same formDatum object is given the same values on every page and passed
                // again to the helper, whose earlier calls may still be running.
                formDatum.OrganizationId = massUpdateByQuery.OrganizationId;
                formDatum.OfficeId = massUpdateByQuery.OfficeId;
                formDatum.Active = true;

                // Not awaited here, so updates for several pages can run at the same time.
                tsks.Add(itemMassUpdateHelper.CreateMassCustomDataUpdateIterations(
                    itemIds,
                    formDatum,
                    massUpdateByQuery.UserId,
                    nonUpdatedFormFields,
                    overwriteForm)
                );
                logger.LogInformation("func: {func} {ms}", "CreateMassItemUpdateIterations", sw2.ElapsedMilliseconds);
                sw2.Restart();

                // For example, page 3 holding 500 of 2500 hits gives (3 - 1) * 1000 + 500 = 2500
                // completed out of 2500.
                var txt = $"{((searchVm.PageNumber - 1) * BatchSize) + results.Item1.Count} completed out of {results.Item2}";
                // This is written with direct SQL, so the tracked massUpdateByQuery entity is not
                // marked modified by progress updates.
                await SetStatusText(db, massUpdateQueryId, txt);

                tsks.Add(Task.Run(() => dataCache.InvalidateItemViewModels(itemIds)));
                logger.LogInformation("func: {func} {ms}", "InvalidateItemViewModels", sw2.ElapsedMilliseconds);
                sw2.Restart();

                // One workflow request is queued per page, carrying that page's item ids.
                workflowQueueWriter.QueueWorkflowRequest(new WorkflowRequest()
                {
                    UserId = massUpdateByQuery.UserId,
                    OrganizationId = massUpdateByQuery.OrganizationId,
                    Action = WorkflowActionEnum.Updated,
                    ModelType = WorkflowTypeEnum.Item,
                    EntityIds = itemIds.ToArray(),
                    OfficeId = massUpdateByQuery.OfficeId
                });
                logger.LogInformation("func: {func} {ms}", "QueueWorkflowRequest", sw2.ElapsedMilliseconds);
                sw2.Restart();

                searchVm.PageNumber++;
                // The check reads the row through a separate context, so Status comes from the
                // database rather than from the entity tracked here.
                if (await IsCanceled(massUpdateQueryId))
                {
                    // The reload picks up the Canceled status and the latest stored values before
                    // StatusText is changed. The method then returns without awaiting tsks or
                    // clearing dataCachItemEs.
                    await db.Entry(massUpdateByQuery).ReloadAsync();
                    massUpdateByQuery.StatusText = "Canceled...";
                    await db.SaveChangesAsync();
                    logger.LogInformation("func: {func} {ms}", "IsCanceled", sw2.ElapsedMilliseconds);
                    return;
                }
            }

            // All page updates and invalidations must finish before the row is marked Completed.
            await Task.WhenAll(tsks);
            dataCachItemEs.ClearCache();
            massUpdateByQuery.Status = ActionByQueryStatusEnum.Completed;
            // For example, 125 seconds elapsed gives "2 minutes and 5 seconds".
            var statusText = $"Completed {totalCount} items in {(int)sw.Elapsed.TotalMinutes} minutes and {sw.Elapsed.Seconds} seconds";
            if (skipped > 0)
            {
                // When items were skipped, the stored query is replaced by searchVm, which now
                // carries the exclusion filter and the scroll settings set above.
                massUpdateByQuery.Query = jsonConverter.SerializeObject(searchVm);
                statusText = $"{statusText}. {skipped} items were skipped";
            }
            massUpdateByQuery.StatusText = statusText;
            await db.SaveChangesAsync();
        }

        private async Task SetStatusText(TrackerContext db, long massUpdateQueryId, string txt)
        {
            // ExecuteSqlInterpolatedAsync sends txt and the id as SQL parameters rather than
            // splicing them into the command text.
            await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE ItemMassUpdateQueries SET statustext = {txt} WHERE id = {massUpdateQueryId}");
        }

        private async Task<bool> IsCanceled(long massUpdateQueryId)
        {
            using var db = dbFactory();
            // FirstAsync throws if the row no longer exists, and that exception propagates to
            // Execute.
            var massUpdateByQuery = await db.ItemMassUpdateQueries.FirstAsync(x => x.Id == massUpdateQueryId);
            if (massUpdateByQuery.Status == ActionByQueryStatusEnum.Canceled)
            {
                return true;
            }
            return false;
        }
    }
}
