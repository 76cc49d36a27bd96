/*
 * Starts the service once for a test class and gives tests helpers to reach its database, the
 * items index over HTTP and the RabbitMQ queues. TestDb rebuilds the database and polls conditions
 * with a deadline.
 */
using System.Text;
using Core.Db;
using ElasticsearchStandIn;
using MassUpdateByQueryService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace Tests;

/// <summary>
/// The service as Program joins it: settings from appsettings.json, HostBuilderSetup's container and
/// MassUpdateByQueryMainEntry started, with the database made from TrackerContext.sql and the
/// Elasticsearch stand-in running in-process.
/// </summary>
public class ServiceFixture : IDisposable
{
    /// <summary>
    /// Relative requests resolve to a document path, so PutItem and GetItem pass only the id.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://localhost:9200/items/_doc/") };
    public readonly AppSettings Settings = new AppSettings();
    public readonly IModel Channel = new ConnectionFactory { HostName = "localhost" }.CreateConnection().CreateModel();
    /// <summary>
    /// Set at construction, before the service starts, so liveness rows written later compare as
    /// newer.
    /// </summary>
    public readonly DateTime Started = DateTime.UtcNow;
    private readonly MassUpdateByQueryMainEntry _mainEntry;

    public ServiceFixture()
    {
        // Settings are read before the container is built from them, and the database and index
        // exist before the consumers start.
        Settings.SetupConfig();
        HostBuilderSetup.CreateHostBuilderAndDI(Array.Empty<string>(), Settings);
        TestDb.Create(Db());
        new ElasticsearchServer().Start("http://localhost:9200/");
        foreach (var queue in new[] { Settings.RabbitMqItemMassUpdateByQueryQueue, Settings.RabbitMqItemMassUpdateFormsByQueryQueue, Settings.RabbitMqWorkflowQueue })
        {
            // Declares the queues durable and purges them so messages left from earlier runs are
            // not consumed by the new service.
            Channel.QueueDeclare(queue, true, false, false, null);
            Channel.QueuePurge(queue);
        }
        _mainEntry = DepInj.ServiceProvider.GetService<MassUpdateByQueryMainEntry>();
        _mainEntry.Start();
    }

    /// <summary>
    /// Each call returns a new context from the registered factory.
    /// </summary>
    public TrackerContext Db() => DepInj.ServiceProvider.GetService<Func<TrackerContext>>()();

    /// <summary>
    /// The document id comes from the object's Id property; a failed PUT throws.
    /// </summary>
    public void PutItem(object item) =>
        Http.PutAsync(JObject.FromObject(item)["Id"].ToString(), new StringContent(JsonConvert.SerializeObject(item))).Result.EnsureSuccessStatusCode();

    public JObject GetItem(long id) => (JObject)JObject.Parse(Http.GetStringAsync(id.ToString()).Result)["_source"];

    /// <summary>
    /// The default exchange routes by queue name.
    /// </summary>
    public void Publish(string queue, object request) =>
        Channel.BasicPublish("", queue, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)));

    public void Dispose() => _mainEntry.Stop();
}

public static class TestDb
{
    public static void Create(DbContext db, string extraSql = "")
    {
        var sql = File.ReadAllText("TrackerContext.sql") + extraSql;
        // Drops any existing database, then the script recreates the schema; extraSql runs at the
        // end of the same script.
        db.Database.EnsureDeleted();
        db.Database.ExecuteSqlRaw(sql);
    }

    public static void WaitFor(Func<bool> condition)
    {
        // Polls every 100 ms for up to 30 seconds. A condition that is already true returns at
        // once, and on timeout the failed assertion ends the test.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(100);
        }
    }
}
