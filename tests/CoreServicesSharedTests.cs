/*
 * Runs the shared service library against a RabbitMQ broker on localhost and a SQLite file,
 * jobs.db, the way a service using it would. Job and JobContext add a job table to TrackerContext.
 * MainEntry builds a ServiceMainEntry from a container holding test settings, a worker that
 * records each message body, and the shared DbFactory. The static constructor hands TestDb.Create
 * the Jobs table statement before the first test instance is built, and every test shares that
 * file.
 */
using System.Collections.Concurrent;
using System.Text;
using Core.Db;
using Core.Db.Models.Enumerations;
using Core.Db.Models.Interfaces;
using Core.Helpers.General;
using Core.Helpers.SystemServices;
using Core.Services.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;

namespace Tests;

/// <summary>
/// Core.Services.Shared as another service uses it: with its own settings, worker, job entity and context.
/// </summary>
public class CoreServicesSharedTests
{
    /// <summary>
    /// Holds the members IJobBase requires plus an Id key, matching the columns of the CREATE TABLE
    /// statement in the static constructor.
    /// </summary>
    public class Job : IJobBase
    {
        public long Id { get; set; }
        public JobStatusEnum Status { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? CompleteDateTime { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Takes DbContextOptions&lt;TrackerContext&gt; because TrackerContext's constructor demands
    /// that type; the added Jobs set puts Job in the model, so Set&lt;Job&gt;() and Add(Job) work.
    /// </summary>
    public class JobContext : TrackerContext
    {
        public JobContext(DbContextOptions<TrackerContext> options) : base(options) { }
        public DbSet<Job> Jobs { get; set; }
    }

    /// <summary>
    /// NumberOfSubscribers of 2 is the reader count the first test waits for; RabbitMqPassword is
    /// the only init-settable member, so a test can pass a wrong one.
    /// </summary>
    private class Settings : IServiceAppSettings
    {
        public int NumberOfSubscribers => 2;
        public string RabbitMqHostName => "localhost";
        public string RabbitMqUsername => "guest";
        public string RabbitMqPassword { get; init; } = "guest";
        public string RabbitMqQueue => "core-services-shared-tests";
        public string ServiceName => "CoreServicesSharedTests";
    }

    private class Worker : IServiceWorker
    {
        /// <summary>
        /// A ConcurrentQueue, since two readers are started and may both call Execute.
        /// </summary>
        public readonly ConcurrentQueue<string> Bodies = new ConcurrentQueue<string>();

        public Task Execute(byte[] payload, CancellationToken cancellationToken)
        {
            var body = Encoding.UTF8.GetString(payload);
            Bodies.Enqueue(body);
            // The body is queued before this throw, so a failing message still shows in Bodies;
            // the throw happens inside Execute rather than in a faulted Task.
            return body == "throw" ? throw new Exception("worker failed") : Task.CompletedTask;
        }
    }

    private class DependencyInjectionFactory(IServiceProvider provider) : IDependencyInjectionFactory
    {
        public T GetService<T>() => provider.GetService<T>();
    }

    /// <summary>
    /// Each call opens a new context on the same file, so Stored() reads what was saved rather than
    /// a tracked copy.
    /// </summary>
    private static readonly Func<TrackerContext> DbFactory = () =>
        new JobContext(new DbContextOptionsBuilder<TrackerContext>().UseSqlite("Data Source=jobs.db").Options);

    static CoreServicesSharedTests()
    {
        TestDb.Create(DbFactory(), "CREATE TABLE Jobs (Id INTEGER PRIMARY KEY, Status INTEGER NOT NULL, StartDate TEXT, CompleteDateTime TEXT, ErrorMessage TEXT);");
    }

    /// <summary>
    /// Builds a fresh provider on each call; QueueReader is transient, so each resolution gives a
    /// separate reader.
    /// </summary>
    private static ServiceMainEntry MainEntry(Settings settings, Worker worker) => new ServiceCollection()
        .AddLogging()
        .AddSingleton<IServiceAppSettings>(settings)
        .AddSingleton<IServiceWorker>(worker)
        .AddTransient<IQueueReader, QueueReader>()
        .AddSingleton<IDependencyInjectionFactory>(p => new DependencyInjectionFactory(p))
        .AddSingleton(DbFactory)
        .AddSingleton<ISystemServicesHelper, SystemServicesHelper>()
        .AddSingleton<ServiceMainEntry>()
        .BuildServiceProvider()
        .GetService<ServiceMainEntry>();

    [Fact]
    public void ServiceMainEntryHandsMessagesToTheWorkerAndAcksThemEvenWhenItThrows()
    {
        var settings = new Settings();
        var worker = new Worker();
        using var channel = new ConnectionFactory { HostName = "localhost" }.CreateConnection().CreateModel();
        channel.QueueDeclare(settings.RabbitMqQueue, true, false, false, null);
        // Purging drops messages left by an earlier run, which would otherwise reach the worker
        // and spoil the final count of 0.
        channel.QueuePurge(settings.RabbitMqQueue);
        var mainEntry = MainEntry(settings, worker);

        mainEntry.Start();
        // Publishing only after both readers are counted means the messages meet running
        // consumers.
        TestDb.WaitFor(() => mainEntry.GetNumberQueueReaders() == 2);
        channel.BasicPublish("", settings.RabbitMqQueue, null, Encoding.UTF8.GetBytes("throw"));
        channel.BasicPublish("", settings.RabbitMqQueue, null, Encoding.UTF8.GetBytes("hello"));

        TestDb.WaitFor(() => worker.Bodies.Count == 2);
        // Order() sorts the bodies, because the two readers may take the messages in either order.
        Assert.Equal(new[] { "hello", "throw" }, worker.Bodies.Order());
        // The pause lets the acks reach the broker; after Stop, an unacked message would be back
        // in the queue, so a count of 0 shows both were acked, the throwing one included.
        Thread.Sleep(500);
        mainEntry.Stop();
        Assert.Equal(0, mainEntry.GetNumberQueueReaders());
        Assert.Equal(0u, channel.MessageCount(settings.RabbitMqQueue));
    }

    [Fact]
    public void ReaderThatCannotConnectIsNotCountedAsStarted()
    {
        var mainEntry = MainEntry(new Settings { RabbitMqPassword = "wrong" }, new Worker());

        // DoStart is called directly so the failed connection surfaces as an exception; the count
        // of 0 shows the reader was not kept.
        Assert.ThrowsAny<Exception>(() => mainEntry.DoStart());
        Assert.Equal(0, mainEntry.GetNumberQueueReaders());
    }

    [Fact]
    public async Task JobManagementRecordsTheJobLifecycle()
    {
        using (var db = DbFactory())
        {
            db.Add(new Job { Id = 1 });
            db.SaveChanges();
        }
        var jobManagement = new JobManagement<Job>(DbFactory);
        Job Stored() => DbFactory().Set<Job>().Find(1L);

        var job = await jobManagement.GetJobAndMarkInProgress(1);
        Assert.Equal(JobStatusEnum.InProgress, Stored().Status);
        Assert.Equal(DateTimeKind.Utc, job.StartDate.Value.Kind);
        await jobManagement.MarkJobAsComplete(1);
        Assert.Equal(JobStatusEnum.Complete, Stored().Status);
        Assert.True(Stored().CompleteDateTime >= job.StartDate);
        await jobManagement.MarkJobAsCompleteNoChanges(1);
        Assert.Equal(JobStatusEnum.CompleteNoChanges, Stored().Status);
        await jobManagement.MarkJobAsError(1, "failed");
        Assert.Equal((JobStatusEnum.Error, "failed"), (Stored().Status, Stored().ErrorMessage));
        // With no message, ErrorMessage becomes the empty string, replacing the earlier "failed".
        await jobManagement.MarkJobAsError(1);
        Assert.Equal("", Stored().ErrorMessage);

        // A null id gives exactly "Job not found"; an unknown id gives a message containing that
        // id.
        Assert.Equal("Job not found", (await Assert.ThrowsAsync<Exception>(() => jobManagement.GetJobAndMarkInProgress(null))).Message);
        Assert.Contains("42", (await Assert.ThrowsAsync<Exception>(() => jobManagement.GetJobAndMarkInProgress(42))).Message);
        Assert.Contains("42", (await Assert.ThrowsAsync<Exception>(() => jobManagement.MarkJobAsComplete(42))).Message);
    }
}
