/*
 * Configuration contract for the service. It extends IRabbitMqESConfig with broker connection
 * values, the queue and fail-exchange names for the two mass-update consumers and their subscriber
 * counts, and the cache, Elastic and SQL Server settings.
 */
using Core.Helpers.QueueAccess;

namespace MassUpdateByQueryService;

public interface IAppSettings : IRabbitMqESConfig
{
    string ServiceName { get; }
    string TrackerContext { get; }
    string RabbitMqHostName { get; }
    string RabbitMqPassword { get; }
    string RabbitMqUsername { get; }
    int RabbitMqPort { get; }
    int NumberOfItemMassUpdateByQuerySubscribers { get; }
    int NumberOfItemMassUpdateFormsByQuerySubscribers { get; }
    string CacheType { get; }
    string ElasticEndpoint { get; }
    string SqlServerSessionStateDB { get; }
    string RabbitMqWorkflowQueue { get; }
    string RabbitMqItemMassUpdateByQueryQueue { get; }
    string RabbitMqItemMassUpdateByQueryFailExchange { get; }
    string RabbitMqItemMassUpdateFormsByQueryQueue { get; }
    string RabbitMqItemMassUpdateFormsByQueryFailExchange { get; }
    void SetupConfig();
}
