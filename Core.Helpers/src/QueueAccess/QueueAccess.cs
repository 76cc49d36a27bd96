/*
 * Holds RabbitMQ settings, the messages that drive mass updates, and a writer for workflow
 * requests. QueueWorkflowRequest opens a new connection and channel on every call, declares the
 * queue, publishes the request as UTF-8 JSON and closes both on return, so no connection is kept
 * between calls.
 */
using System.Text;
using Core.Db.Models.Enumerations;
using Core.Helpers.General;
using RabbitMQ.Client;

namespace Core.Helpers.QueueAccess
{
    public interface IRabbitMqConfig
    {
        string RabbitMqHostName { get; }
        string RabbitMqUsername { get; }
        string RabbitMqPassword { get; }
        int RabbitMqPort { get; }
        string RabbitMqWorkflowQueue { get; }
    }

    public interface IRabbitMqESConfig { }

    public class ItemMassUpdateByQueryRequest
    {
        public long MassUpdateByQueryId { get; set; }
        public ItemMassUpdateActionsViewModel ItemMassUpdateActions { get; set; }
    }

    /// <summary>
    /// Tells the workflow service that these entities changed.
    /// </summary>
    public class WorkflowRequest
    {
        public long UserId { get; set; }
        public long OrganizationId { get; set; }
        public long OfficeId { get; set; }
        public WorkflowActionEnum Action { get; set; }
        public WorkflowTypeEnum ModelType { get; set; }
        /// <summary>
        /// One message can carry many ids, so a whole batch of changed entities of ModelType can go
        /// in a single request.
        /// </summary>
        public long[] EntityIds { get; set; }
    }

    public interface IWorkflowQueueWriter
    {
        void QueueWorkflowRequest(WorkflowRequest request);
    }

    public class WorkflowQueueWriter : IWorkflowQueueWriter
    {
        private readonly IRabbitMqConfig _rabbitMqConfig;
        private readonly IJsonConverter _jsonConverter;

        public WorkflowQueueWriter(IRabbitMqConfig rabbitMqConfig, IJsonConverter jsonConverter)
        {
            _rabbitMqConfig = rabbitMqConfig;
            _jsonConverter = jsonConverter;
        }

        /// <summary>
        /// Publishes the request's JSON, persistent, to the durable workflow queue.
        /// </summary>
        public void QueueWorkflowRequest(WorkflowRequest request)
        {
            var factory = new ConnectionFactory
            {
                HostName = _rabbitMqConfig.RabbitMqHostName,
                UserName = _rabbitMqConfig.RabbitMqUsername,
                Password = _rabbitMqConfig.RabbitMqPassword,
                Port = _rabbitMqConfig.RabbitMqPort
            };
            using var connection = factory.CreateConnection();
            using var channel = connection.CreateModel();
            // The queue is declared durable, not exclusive and not auto-deleted; declaring again
            // with the same settings is harmless, but if the queue exists with other settings the
            // broker refuses the declare and the call throws.
            channel.QueueDeclare(_rabbitMqConfig.RabbitMqWorkflowQueue, true, false, false, null);
            var properties = channel.CreateBasicProperties();
            properties.Persistent = true;
            // The empty exchange name is the default exchange, which routes by queue name, so the
            // queue name serves as the routing key.
            channel.BasicPublish("", _rabbitMqConfig.RabbitMqWorkflowQueue, properties,
                Encoding.UTF8.GetBytes(_jsonConverter.SerializeObject(request)));
        }
    }
}
