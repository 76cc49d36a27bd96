/*
 * Starts a set of queue readers after a one-second delay and keeps them so they can all be stopped
 * together. Start schedules DoStart as a continuation. DoStart builds readers from a factory,
 * starts each one on the queue and keeps it in a list, then registers a last-response-time updater
 * under the service name. Stop waits for the scheduled start, stops each reader, logs a failure
 * instead of rethrowing it, and clears the list.
 */
using Core.Helpers.General;
using Core.Helpers.SystemServices;
using Microsoft.Extensions.Logging;

namespace Core.Services.Shared
{
    public class ServiceMainEntry: IServiceMainEntry
    {
        private readonly IDependencyInjectionFactory dependencyInjectionFactory;
        private readonly IServiceAppSettings serviceAppSettings;
        private readonly ISystemServicesHelper systemServicesHelper;
        /// <summary>
        /// Only DoStart adds to this list and only Stop clears it, with no locking. Stop waits on
        /// startTask first.
        /// </summary>
        private readonly List<IQueueReader> _queueReaders=new List<IQueueReader>();
        private readonly ILogger<ServiceMainEntry> _logger;
        private Task startTask;

        public ServiceMainEntry(IDependencyInjectionFactory dependencyInjectionFactory, IServiceAppSettings serviceAppSettings,
            ISystemServicesHelper systemServicesHelper, ILogger<ServiceMainEntry> logger)
        {
            this.dependencyInjectionFactory = dependencyInjectionFactory;
            this.serviceAppSettings = serviceAppSettings;
            this.systemServicesHelper = systemServicesHelper;
            _logger = logger;
        }

        //Gives the async tasks time to get ready to run
        public void Start()
        {
            startTask = Task.Delay(1000).ContinueWith(task => DoStart());
        }

        public void Start(int numberOfSubscribers, Func<IQueueReader> readerFactory, string queue, string failExchange)
        {
            startTask = Task.Delay(1000).ContinueWith(task => DoStart(numberOfSubscribers, readerFactory, queue, failExchange));
        }

        public void DoStart()
        {
            // The default start resolves each reader from the DI factory and uses the configured
            // count and queue. It passes no fail exchange, so a failed message is only logged and
            // acknowledged.
            DoStart(serviceAppSettings.NumberOfSubscribers, () => dependencyInjectionFactory.GetService<IQueueReader>(),
                serviceAppSettings.RabbitMqQueue, null);
        }

        public void DoStart(int nbrProcessors, Func<IQueueReader> readerFactory, string queue, string failExchange)
        {
            _logger.LogInformation($"Starting {nbrProcessors} Data Receivers...");

            // A count of zero or less starts no reader, but the updater is still set up. If a
            // reader's Start throws, the loop ends. Readers added before it stay listed, and the
            // exception stays in startTask.
            for(var i=0; i<nbrProcessors; i++)
            {
                var queueReader = readerFactory();
                queueReader.Start(queue, failExchange);
                _queueReaders.Add(queueReader);
            }

            _logger.LogInformation("Data Receivers started...");

            var serviceKey = serviceAppSettings.ServiceName;
            systemServicesHelper.SetupLastResponseTimeUpdater(serviceKey);
        }

        public void Stop()
        {
            _logger.LogInformation("Stopping all receivers...");
            // A delayed start still to run or running is waited for, so every reader it starts is
            // stopped below.
            if (startTask != null) Task.WaitAny(startTask);

            foreach(var qr in _queueReaders)
            {
                try
                {
                    qr.Stop();
                }
                catch(Exception ex)
                {
                    _logger.LogError(ex,"Error stopping a receiver");
                }

            }

            _queueReaders.Clear();
            _logger.LogInformation("All Receivers stopped...");
        }

        /// <summary>
        /// Gives the readers started and not yet cleared by Stop. It is zero until the delayed
        /// start runs.
        /// </summary>
        public int GetNumberQueueReaders()
        {
            return _queueReaders.Count;
        }
    }
}
