using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Microsoft.Extensions.Logging;

namespace Core.Services.Shared
{

    /// <summary>
    /// Reads from the send channel, and delegates to handlers
    /// </summary>
    public class QueueReader: IQueueReader
    {
        private readonly ILogger _logger;
        private readonly IServiceAppSettings _appSettings;
        private readonly IServiceWorker serviceWorker;
        private ConnectionFactory factory;
        private IConnection connection;
        private IModel channel;
        private string failExchange;
        private AsyncEventingBasicConsumer consumer;
        private readonly CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

        public QueueReader(IServiceAppSettings appSettings, IServiceWorker serviceWorker, ILogger<QueueReader> logger)
        {
            _appSettings = appSettings;
            this.serviceWorker = serviceWorker;
            _logger = logger;
        }

        /// <summary>
        /// For a reader that handles each message itself, in Handle, rather than through a worker.
        /// </summary>
        protected QueueReader(IServiceAppSettings appSettings, ILogger logger)
        {
            _appSettings = appSettings;
            _logger = logger;
        }


        public virtual void Start()
        {
            Start(_appSettings.RabbitMqQueue, null);
        }

        /// <summary>
        /// A message whose handling throws is published, body unchanged, to failExchange when one is
        /// given.
        /// </summary>
        public virtual void Start(string queue, string failExchange)
        {
            this.failExchange = failExchange;
            try
            {

                // DispatchConsumersAsync must be true for AsyncEventingBasicConsumer handlers to
                // be invoked.
                factory = new ConnectionFactory { HostName = _appSettings.RabbitMqHostName, DispatchConsumersAsync = true };
                factory.UserName = _appSettings.RabbitMqUsername;
                factory.Password = _appSettings.RabbitMqPassword;
                connection = factory.CreateConnection();
                channel = connection.CreateModel();
                // The queue is durable, not exclusive and not auto-deleted, so several readers can
                // share it.
                channel.QueueDeclare(queue, true, false, false, null);
                if (!string.IsNullOrEmpty(failExchange))
                {
                    channel.ExchangeDeclare(failExchange, ExchangeType.Fanout, true);
                }
                //Only allow one msg to be sent to this consumer at a time
                channel.BasicQos(0, 1, false);

                consumer = new AsyncEventingBasicConsumer(channel);
                consumer.Received += OnItemReceivedAsync;

                // autoAck is false, and each message is acknowledged in OnItemReceivedAsync. With
                // a prefetch of 1, the next message arrives only after the previous one is acked.
                channel.BasicConsume(queue, false, consumer);
            }
            catch (Exception ex)
            {
                // A start failure is logged, the connection is closed and the failure is rethrown, so
                // the caller does not count this reader as started.
                _logger.LogError(ex, "Error starting queue reader");
                connection?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The ack is in finally, so a message whose worker throws is still acknowledged and not
        /// redelivered.
        /// </summary>
        protected async Task OnItemReceivedAsync(object sender, BasicDeliverEventArgs ea)
        {
            try
            {
                await Handle(ea.Body, cancelTokenSource.Token);
            }
            catch (Exception e)
            {
                _logger.LogError(e,"Error in queue reader");
                if (!string.IsNullOrEmpty(failExchange))
                {
                    channel.BasicPublish(failExchange, "", null, ea.Body);
                }
            }
            finally
            {
                _logger.LogInformation("Calling ack on queue!");
                channel.BasicAck(ea.DeliveryTag,false);
            }

        }

        protected virtual Task Handle(byte[] payload, CancellationToken cancellationToken)
        {
            return serviceWorker.Execute(payload, cancellationToken);
        }

        public virtual void Stop()
        {
            channel.Close();
            connection.Close();
            channel.Dispose();
            connection.Dispose();
            // The token given to workers is cancelled only after the channel and connection are
            // closed.
            cancelTokenSource.Cancel(false);
            _logger.LogInformation("Queue Reader Stopping...");
        }

    }
}
