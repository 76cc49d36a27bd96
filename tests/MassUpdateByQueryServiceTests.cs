/*
 * Integration tests that drive the running mass-update service through its RabbitMQ queues and
 * check the results in the database, the Elasticsearch index and the workflow queue. Each test
 * seeds items over HTTP with PutItem and inserts an ItemMassUpdateQuery row with AddRow. It then
 * publishes a request naming that row's Id and polls with WaitForRow until the service moves the
 * row to a final status. One fixture instance serves every test in the class, so each test uses
 * its own organization id to keep its items and history rows apart.
 */
using System.Text;
using Core.Db.Models;
using Core.Db.Models.Enumerations;
using Core.Helpers.GeneralViewModels;
using Core.Helpers.QueueAccess;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace Tests;

public class MassUpdateByQueryServiceTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public MassUpdateByQueryServiceTests(ServiceFixture service)
    {
        _service = service;
    }

    /// <summary>
    /// Inserts a request row for the service to pick up and returns the Id the database assigned
    /// during SaveChanges. The fixed OfficeId 7 and UserId 3 let tests check that these values are
    /// copied into workflow requests and form data.
    /// </summary>
    private long AddRow(long organizationId, string query, ActionByQueryStatusEnum status = ActionByQueryStatusEnum.Queued)
    {
        using var db = _service.Db();
        var row = new ItemMassUpdateQuery { OrganizationId = organizationId, OfficeId = 7, UserId = 3, Query = query, Status = status, StatusText = "" };
        db.ItemMassUpdateQueries.Add(row);
        db.SaveChanges();
        return row.Id;
    }

    /// <summary>
    /// Each poll uses a new context, because a reused context would return its tracked copy from
    /// Find and never see the status the service writes. The row is read once more so callers get
    /// its final StatusText and Query.
    /// </summary>
    private ItemMassUpdateQuery WaitForRow(long id, ActionByQueryStatusEnum status)
    {
        TestDb.WaitFor(() => _service.Db().ItemMassUpdateQueries.Find(id).Status == status);
        return _service.Db().ItemMassUpdateQueries.Find(id);
    }

    /// <summary>
    /// Ids come back in ascending order so tests can compare them with sorted arrays; an item with
    /// two history rows appears twice.
    /// </summary>
    private long[] ItemsInHistory(long organizationId) =>
        _service.Db().ItemHistories.Where(h => h.OrganizationId == organizationId).Select(h => h.ItemId).OrderBy(i => i).ToArray();

    /// <summary>
    /// Messages are taken with auto-acknowledge, so every message that does not match is removed
    /// from the workflow queue for good. The ids must be passed in ascending order, since the
    /// received EntityIds are sorted before the comparison.
    /// </summary>
    private WorkflowRequest WaitForWorkflowRequest(params long[] itemIds)
    {
        WorkflowRequest request = null;
        TestDb.WaitFor(() =>
        {
            var message = _service.Channel.BasicGet(_service.Settings.RabbitMqWorkflowQueue, true);
            request = message == null ? null : JsonConvert.DeserializeObject<WorkflowRequest>(Encoding.UTF8.GetString(message.Body));
            return request != null && request.EntityIds.Order().SequenceEqual(itemIds);
        });
        return request;
    }

    [Fact]
    public void ServiceStartsConsumersOnBothQueuesAndReportsLiveness()
    {
        var settings = _service.Settings;
        // The consumer count on each queue must equal its configured subscriber number, and the
        // liveness row must show a response no older than the fixture start.
        TestDb.WaitFor(() => _service.Channel.ConsumerCount(settings.RabbitMqItemMassUpdateByQueryQueue) == settings.NumberOfItemMassUpdateByQuerySubscribers
            && _service.Channel.ConsumerCount(settings.RabbitMqItemMassUpdateFormsByQueryQueue) == settings.NumberOfItemMassUpdateFormsByQuerySubscribers);
        TestDb.WaitFor(() => _service.Db().SystemServices.Any(s => s.Name == SystemServiceName.ItemMassUpdateByQueryQueueReader && s.LastResponseTime >= _service.Started));
    }

    [Fact]
    public void ItemMassUpdateChangesTheSuitableItemsTheSearchFinds()
    {
        _service.PutItem(new { Id = 101, OrganizationId = 100, Disposed = false, Color = "red" });
        _service.PutItem(new { Id = 102, OrganizationId = 100, Disposed = false, Color = "red" });
        _service.PutItem(new { Id = 103, OrganizationId = 100, Disposed = true, Color = "red" });
        _service.PutItem(new { Id = 104, OrganizationId = 100, Disposed = false, Color = "green" });
        _service.PutItem(new { Id = 105, OrganizationId = 200, Disposed = false, Color = "red" });
        // Three red items belong to organization 100; item 104 is green and item 105 belongs to
        // organization 200, so neither should be touched.
        var id = AddRow(100, "{\"Filters\":{\"Color\":\"red\"}}");

        _service.Publish(_service.Settings.RabbitMqItemMassUpdateByQueryQueue,
            new { MassUpdateByQueryId = id, ItemMassUpdateActions = new { Fields = new { Color = "blue", Size = 4 } } });

        var row = WaitForRow(id, ActionByQueryStatusEnum.Completed);
        // Of the three red items in organization 100, two are updated and one is counted as
        // skipped, which matches the single disposed item 103.
        Assert.Matches(@"^Completed 2 items in 0 minutes and \d+ seconds\. 1 items were skipped$", row.StatusText);
        // After the run, the stored query is expected to carry a Disposed filter set to false.
        Assert.Equal(false, JsonConvert.DeserializeObject<SearchViewModel>(row.Query).Filters["Disposed"]);
        foreach (var itemId in new[] { 101, 102 })
        {
            Assert.Equal("blue", (string)_service.GetItem(itemId)["Color"]);
            Assert.Equal(4, (int)_service.GetItem(itemId)["Size"]);
        }
        Assert.Equal("red", (string)_service.GetItem(103)["Color"]);
        Assert.Equal("green", (string)_service.GetItem(104)["Color"]);
        Assert.Null(_service.GetItem(104)["Size"]);
        Assert.Equal("red", (string)_service.GetItem(105)["Color"]);
        // History rows exist only for the two updated items.
        Assert.Equal(new long[] { 101, 102 }, ItemsInHistory(100));
        var workflowRequest = WaitForWorkflowRequest(101, 102);
        Assert.Equal((100, 7, 3, WorkflowActionEnum.Updated), (workflowRequest.OrganizationId, workflowRequest.OfficeId, workflowRequest.UserId, workflowRequest.Action));
    }

    [Fact]
    public void UnknownOrStartedRequestChangesNothing()
    {
        _service.PutItem(new { Id = 301, OrganizationId = 300, Disposed = false, Color = "red" });
        var id = AddRow(300, "{\"Filters\":{\"Color\":\"red\"}}", ActionByQueryStatusEnum.InProgress);
        var queue = _service.Settings.RabbitMqItemMassUpdateByQueryQueue;

        // Id 999999 names no row, and the second request names a row that is already InProgress;
        // neither should change anything.
        _service.Publish(queue, new { MassUpdateByQueryId = 999999, ItemMassUpdateActions = new { Fields = new { Color = "blue" } } });
        _service.Publish(queue, new { MassUpdateByQueryId = id, ItemMassUpdateActions = new { Fields = new { Color = "blue" } } });

        // MessageCount counts only ready messages, so a delivered request that is still running is
        // not seen; the pause gives the consumer time to finish before the asserts.
        TestDb.WaitFor(() => _service.Channel.MessageCount(queue) == 0);
        Thread.Sleep(1000);
        Assert.Equal(ActionByQueryStatusEnum.InProgress, _service.Db().ItemMassUpdateQueries.Find(id).Status);
        Assert.Equal("red", (string)_service.GetItem(301)["Color"]);
        Assert.Empty(ItemsInHistory(300));
    }

    [Fact]
    public void FailedRequestSetsErrorAndGoesToTheFailExchange()
    {
        var failExchange = _service.Settings.RabbitMqItemMassUpdateByQueryFailExchange;
        // Declares the exchange as a durable fanout and binds a server-named queue to it, so a
        // copy of whatever the service publishes there can be read back.
        _service.Channel.ExchangeDeclare(failExchange, "fanout", true);
        var failQueue = _service.Channel.QueueDeclare().QueueName;
        _service.Channel.QueueBind(failQueue, failExchange, "");
        // The query is not valid JSON, so processing is expected to fail.
        var id = AddRow(400, "not a saved search");
        var request = new { MassUpdateByQueryId = id, ItemMassUpdateActions = new { Fields = new { Color = "blue" } } };

        _service.Publish(_service.Settings.RabbitMqItemMassUpdateByQueryQueue, request);

        Assert.Equal("Error", WaitForRow(id, ActionByQueryStatusEnum.Error).StatusText);
        BasicGetResult failed = null;
        TestDb.WaitFor(() => (failed = _service.Channel.BasicGet(failQueue, true)) != null);
        // The failed message body must equal the request exactly as Publish serialized it.
        Assert.Equal(JsonConvert.SerializeObject(request), Encoding.UTF8.GetString(failed.Body));
    }

    [Fact]
    public void RequestsOverTheItemLimitEndInError()
    {
        // Indexes ids 600000 through 700000, which is 100,001 items, with up to eight PUTs in
        // parallel; the empty query "{}" then matches all of them in organization 600.
        Parallel.For(600000, 700001, new ParallelOptions { MaxDegreeOfParallelism = 8 },
            i => _service.PutItem(new { Id = i, OrganizationId = 600, Disposed = false }));
        var itemsId = AddRow(600, "{}");
        var formsId = AddRow(600, "{}");

        _service.Publish(_service.Settings.RabbitMqItemMassUpdateByQueryQueue, new { MassUpdateByQueryId = itemsId, ItemMassUpdateActions = new { Fields = new { Color = "blue" } } });
        _service.Publish(_service.Settings.RabbitMqItemMassUpdateFormsByQueryQueue, new { MassUpdateByQueryId = formsId, FormDatum = new { FormId = "9" }, OverwriteForm = true });

        WaitForRow(itemsId, ActionByQueryStatusEnum.Error);
        WaitForRow(formsId, ActionByQueryStatusEnum.Error);
        // Only item 600000 is checked: neither run should write a field, form data or history once
        // the limit is exceeded.
        var item = _service.GetItem(600000);
        Assert.Null(item["Color"]);
        Assert.Null(item["FormData"]);
        Assert.Empty(ItemsInHistory(600));
    }

    [Fact]
    public void CustomDataMassUpdateWritesTheFormDatumIntoTheItems()
    {
        // Item 501 already holds form 9 and is updated without overwrite; item 502 has no form
        // data; item 503 holds form 9 and is updated with overwrite.
        _service.PutItem(new { Id = 501, OrganizationId = 500, Disposed = false, Group = "keep",
            FormData = new Dictionary<string, object> { ["9"] = new { FormId = "9", Data = new { a = "old", kept = "old" } } } });
        _service.PutItem(new { Id = 502, OrganizationId = 500, Disposed = false, Group = "keep" });
        _service.PutItem(new { Id = 503, OrganizationId = 500, Disposed = false, Group = "overwrite",
            FormData = new Dictionary<string, object> { ["9"] = new { FormId = "9", Data = new { a = "old", kept = "old" } } } });
        var keepId = AddRow(500, "{\"Filters\":{\"Group\":\"keep\"}}");
        var overwriteId = AddRow(500, "{\"Filters\":{\"Group\":\"overwrite\"}}");
        var queue = _service.Settings.RabbitMqItemMassUpdateFormsByQueryQueue;
        var formDatum = new { FormId = "9", Data = new { a = "new", b = "new", kept = "new" } };

        // The field kept is listed in MissingFormFields only for the run without overwrite.
        _service.Publish(queue, new { MassUpdateByQueryId = keepId, FormDatum = formDatum, MissingFormFields = new[] { "kept" }, OverwriteForm = false });
        _service.Publish(queue, new { MassUpdateByQueryId = overwriteId, FormDatum = formDatum, MissingFormFields = new string[0], OverwriteForm = true });

        WaitForRow(keepId, ActionByQueryStatusEnum.Completed);
        WaitForRow(overwriteId, ActionByQueryStatusEnum.Completed);
        var datum = _service.GetItem(501)["FormData"]["9"];
        // Without overwrite, the existing values a and kept stay old and only the new field b is
        // added. The datum also gets the row's organization and office and Active set to true.
        Assert.Equal(("old", "new", "old"), ((string)datum["Data"]["a"], (string)datum["Data"]["b"], (string)datum["Data"]["kept"]));
        Assert.Equal((500, 7, true), ((int)datum["OrganizationId"], (int)datum["OfficeId"], (bool)datum["Active"]));
        datum = _service.GetItem(502)["FormData"]["9"];
        // Item 502 gets a new datum in which kept, named in MissingFormFields, is left out.
        Assert.Equal(("new", "new", null), ((string)datum["Data"]["a"], (string)datum["Data"]["b"], (string)datum["Data"]["kept"]));
        datum = _service.GetItem(503)["FormData"]["9"];
        // With overwrite, every value is replaced by the new one.
        Assert.Equal(("new", "new", "new"), ((string)datum["Data"]["a"], (string)datum["Data"]["b"], (string)datum["Data"]["kept"]));
        Assert.Equal(new long[] { 501, 502, 503 }, ItemsInHistory(500));
        // Only the request from the run without overwrite covers 501 and 502 together; item 503
        // comes from the overwrite run.
        Assert.Equal(WorkflowActionEnum.Updated, WaitForWorkflowRequest(501, 502).Action);
    }
}
