/*
 * Consumes ItemMassUpdateByQueryRequest messages and applies the stored mass-update actions to
 * every item matched by a saved search. PerformMassUpdate loads the ItemMassUpdateQueries row,
 * which must be Queued, and reads the search by scroll in pages of BatchSize. For each page it
 * creates update iterations, records item history, refreshes the progress text, invalidates cached
 * view models and queues a workflow request. The row's Status moves from Queued to InProgress to
 * Completed, or to Error when an exception escapes. Cancellation is polled after each page through
 * a separate context.
 */
using Core.Db;
using Core.Db.Models;
using Core.Db.Models.Enumerations;
using Core.Services.Shared;
using Core.Helpers;
using Core.Helpers.Automapper;
using Core.Helpers.General;
using Core.Helpers.GeneralViewModels;
using Core.Helpers.Helpers;
using Core.Helpers.QueueAccess;
using Core.Helpers.Querying.ES;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MassUpdateByQueryService;

public class ItemMassUpdateByQueryQueueReader : QueueReader<ItemMassUpdateByQueryRequest>, IItemMassUpdateByQueryQueueReader
{
    /// <summary>
    /// Scroll page size. A page shorter than this is treated as the last one.
    /// </summary>
    private const int BatchSize = 1000;
    /// <summary>
    /// A search whose total hit count is above this limit is not processed at all; the request fails
    /// before any item is touched.
    /// </summary>
    private const int MaxActionByQueryItems = 100000;
    private readonly IDataCache _dataCache;
    private readonly IDataCachItemEs _dataCachItemEs;
    /// <summary>
    /// Every Invoke yields a context with its own scope. PerformMassUpdate, the error path in
    /// Execute and IsCanceled each open their own.
    /// </summary>
    private readonly Func<TrackerContext> _dbFactory;

    private readonly Func<IItemActionQuery> _itemTransactionQueryFactory;
    private readonly IItemMassUpdateByQueryHelper _itemMassUpdateHelper;
    private readonly Func<IEsQueryBuilder<Core.Db.Mongo.ItemViewModelList>> _itemQueryBuilderFactory;
    private readonly IJsonConverter _jsonConverter;
    private readonly ILogger<ItemMassUpdateByQueryQueueReader> _logger;
    private readonly IWorkflowQueueWriter _workflowQueueWriter;

    public ItemMassUpdateByQueryQueueReader(IServiceAppSettings serviceAppSettings, IJsonConverter jsonConverter, ILogger<ItemMassUpdateByQueryQueueReader> logger,
        Func<TrackerContext> dbFactory, Func<IEsQueryBuilder<Core.Db.Mongo.ItemViewModelList>> itemQueryBuilderFactory, 
        IItemMassUpdateByQueryHelper itemMassUpdateHelper, IWorkflowQueueWriter workflowQueueWriter, 
        IDataCache dataCache, IDataCachItemEs dataCachItemEs, 
        Func<IItemActionQuery> itemTransactionQueryFactory)
        : base(serviceAppSettings, jsonConverter, logger)
    {
        _logger = logger;
        _dbFactory = dbFactory;
        _itemQueryBuilderFactory = itemQueryBuilderFactory;
        _dataCache = dataCache;
        _workflowQueueWriter = workflowQueueWriter;
        _dataCachItemEs = dataCachItemEs;
        _itemMassUpdateHelper = itemMassUpdateHelper;
        _jsonConverter = jsonConverter;
        _itemTransactionQueryFactory = itemTransactionQueryFactory;
    }

    /// <summary>
    /// Any failure marks the row Error and is then rethrown, so the base reader still sees the
    /// message as failed.
    /// </summary>
    protected override async Task Execute(ItemMassUpdateByQueryRequest data)
    {
        try
        {
            await PerformMassUpdate(data.MassUpdateByQueryId, data.ItemMassUpdateActions);
        }
        catch (Exception e)
        {
            using (var db = _dbFactory.Invoke())
            {
                var itemMassUpdateQuery = await db.ItemMassUpdateQueries.FirstAsync(i => i.Id == data.MassUpdateByQueryId);
                // Skips the save and the log when the row is already in Error.
                if (itemMassUpdateQuery.Status != ActionByQueryStatusEnum.Error)
                {
                    itemMassUpdateQuery.Status = ActionByQueryStatusEnum.Error;
                    itemMassUpdateQuery.StatusText = "Error";
                    await db.SaveChangesAsync();
                    _logger.LogError(e, $"Error processing itemMassUpdateByQuery  id: {data.MassUpdateByQueryId} ");
                }
            }

            throw;
        }
    }

    private async Task PerformMassUpdate(long massUpdateQueryId, ItemMassUpdateActionsViewModel itemActions)
    {
        var sw = Stopwatch.StartNew();

        using var db = _dbFactory.Invoke();
        var     itemQueryBuilder     = _itemQueryBuilderFactory.Invoke();
        var     itemTransactionQuery = _itemTransactionQueryFactory.Invoke();
        // A missing row, or one no longer Queued, ends the run without changes. A repeated message
        // for a row already started or finished therefore does nothing.
        var massUpdateByQuery = await db.ItemMassUpdateQueries.FirstOrDefaultAsync(i => i.Id == massUpdateQueryId);
        if (massUpdateByQuery is null)
        {
            _logger.LogWarning($"Item Mass Update By Query: {massUpdateQueryId} not found.");
            return;
        }

        if (massUpdateByQuery.Status != ActionByQueryStatusEnum.Queued)
        {
            _logger.LogWarning($"Item Mass Update By Query {massUpdateQueryId} not in queued status");
            return;
        }

        var searchVm         = _jsonConverter.ConvertToModel<SearchViewModel>(massUpdateByQuery.Query);
        // Deserialized twice so that whatever the count call does with its argument cannot affect
        // searchVm, which is changed below.
        var searchVmCountCopy = _jsonConverter.ConvertToModel<SearchViewModel>(massUpdateByQuery.Query);

        var skipped = await itemTransactionQuery.CountUnsuitableTransactionItems(searchVmCountCopy, massUpdateByQuery.OrganizationId);

        if (skipped > 0)
        {
            // Unsuitable items are removed from the search only when some exist. They are reported
            // as skipped in the final status.
            itemTransactionQuery.ExcludeUnsuitableTransactionItems(searchVm);
        }

        // An empty ScrollId starts a new scroll. The 5m timeout keeps the scroll open between page
        // requests. PageNumber here only drives the progress text.
        searchVm.UseScroll   = true;
        searchVm.ScrollId    = string.Empty;
        searchVm.PageNumber  = 1;
        searchVm.PageSize    = BatchSize;
        searchVm.ScrollTimeOut = "5m";
        // Saved before paging, so a second message for the same row is turned away by the Queued
        // check.
        massUpdateByQuery.Status     = ActionByQueryStatusEnum.InProgress;
        massUpdateByQuery.StatusText = "In Progress";
        await db.SaveChangesAsync();

        var     done       = false;
        long    totalCount = 0;
        var tsks       = new List<Task>();
        while (!done)
        {
            var swLocal = Stopwatch.StartNew();
            var results = await itemQueryBuilder.PerformSearchScroll(searchVm, massUpdateByQuery.OrganizationId);

            // Item2 is the total hit count. Exceeding the limit fails the request, so it ends in
            // Error.
            if (results.Item2 > MaxActionByQueryItems)
            {
                _logger.LogWarning($"Max items to update by query is {MaxActionByQueryItems}");
                throw new InvalidOperationException($"Max items to update by query is {MaxActionByQueryItems}");
            }

            // The next PerformSearchScroll call continues from this scroll position.
            searchVm.ScrollId = results.Item3;
            // With 2,500 hits the pages hold 1000, 1000 and 500, and the third sets done. With
            // exactly 2,000 hits a third, empty page follows and the break below ends the loop.
            if (results.Item1.Count != BatchSize)
            {
                done = true;
            }

            if (results.Item1.Count == 0)
            {
                break;
            }

            // The total comes from the first page and feeds the final status text.
            if (totalCount == 0)
            {
                totalCount = results.Item2;
            }

            _logger.LogInformation("func: {func} {ms}", "PerformSearchScroll", swLocal.ElapsedMilliseconds);
            swLocal.Restart();

            var itemIds = results.Item1
                .Select(x => x.Id)
                .ToList();

            await _itemMassUpdateHelper.CreateMassItemUpdateIterations(itemIds, itemActions, massUpdateByQuery.OrganizationId);
            _logger.LogInformation("func: {func} {ms}", "CreateMassItemUpdateIterations", swLocal.ElapsedMilliseconds);
            swLocal.Restart();
            // Not awaited here. History writing overlaps with the status, cache and workflow
            // steps, and the page's tasks are awaited together at the end of the iteration.
            tsks.Add(_itemMassUpdateHelper.SetItemHistory(
                itemIds, massUpdateByQuery.OrganizationId, massUpdateByQuery.OfficeId, massUpdateByQuery.UserId));

            _logger.LogInformation("func: {func} {ms}", "SetItemHistory", swLocal.ElapsedMilliseconds);
            swLocal.Restart();

            // PageNumber is still the current page. Page 3 holding 500 of 2,500 hits gives
            // (3-1)*1000+500 = "2500 completed out of 2500".
            var txt = $"{(searchVm.PageNumber - 1) * BatchSize + results.Item1.Count} completed out of {results.Item2}";

            // Raw SQL leaves the tracked massUpdateByQuery entity unchanged, so later
            // SaveChangesAsync calls do not overwrite this text.
            await SetStatusText(db, massUpdateQueryId, txt);

            tsks.Add(Task.Run(() => _dataCache.InvalidateItemViewModels(itemIds)));
            _logger.LogInformation("func: {func} {ms}", "InvalidateItemViewModels", swLocal.ElapsedMilliseconds);
            swLocal.Restart();
            _workflowQueueWriter.QueueWorkflowRequest(new WorkflowRequest
            {
                UserId = massUpdateByQuery.UserId,
                OrganizationId = massUpdateByQuery.OrganizationId,
                Action = WorkflowActionEnum.Updated,
                ModelType = WorkflowTypeEnum.Item,
                EntityIds = itemIds.ToArray(),
                OfficeId = massUpdateByQuery.OfficeId
            }); // trigger workflow
            _logger.LogInformation("func: {func} {ms}", "QueueWorkflowRequest", swLocal.ElapsedMilliseconds);
            swLocal.Restart();

            searchVm.PageNumber++;

            // IsCanceled reads a fresh context because the tracked entity here would still hold
            // InProgress.
            if (await IsCanceled(massUpdateQueryId))
            {
                // Reloading first picks up the Canceled status, so saving only the new StatusText
                // does not put InProgress back.
                await db.Entry(massUpdateByQuery).ReloadAsync();
                massUpdateByQuery.StatusText = "Canceled...";
                await db.SaveChangesAsync();
                _logger.LogInformation("func: {func} {ms}", "IsCanceled", swLocal.ElapsedMilliseconds);
                return;
            }
            // At most one page's background tasks are pending when the next page is fetched.
            await Task.WhenAll(tsks);
            tsks.Clear();
        }

        if (tsks.Any())
            await Task.WhenAll(tsks);
        // Runs once, after all pages are done.
        _dataCachItemEs.ClearCache();
        
        massUpdateByQuery.Status = ActionByQueryStatusEnum.Completed;

        // A run of 125 seconds gives "2 minutes and 5 seconds".
        var statusText = $"Completed {totalCount} items in {(int)sw.Elapsed.TotalMinutes} minutes and {sw.Elapsed.Seconds} seconds";
        if (skipped > 0)
        {
            // When items were skipped, the stored query is replaced by the modified searchVm,
            // which now carries the exclusion and the scroll settings.
            massUpdateByQuery.Query = _jsonConverter.SerializeObject(searchVm);
            statusText = $"{statusText}. {skipped} items were skipped";
        }

        massUpdateByQuery.StatusText = statusText;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The interpolated values become SQL parameters, not literal text.
    /// </summary>
    private async Task SetStatusText(TrackerContext db, long massUpdateQueryId, string txt)
    {
        await db.Database.ExecuteSqlInterpolatedAsync(
            $@"UPDATE ItemMassUpdateQueries SET statustext = {txt} WHERE id = {massUpdateQueryId}");
    }

    private async Task<bool> IsCanceled(long massUpdateQueryId)
    {
        // A fresh context, so the value comes from the database and not from PerformMassUpdate's
        // change tracker.
        using var db = _dbFactory.Invoke();

        // FirstAsync throws if the row has been deleted. The exception then reaches Execute's
        // catch.
        var massUpdateByQuery = await db.ItemMassUpdateQueries
            .FirstAsync(x => x.Id == massUpdateQueryId);

        if (massUpdateByQuery.Status == ActionByQueryStatusEnum.Canceled)
            return true;
        return false;
    }
}
