/*
 * Settings a queue-driven service reads: subscriber count, RabbitMQ connection details and queue,
 * and service name.
 */
namespace Core.Services.Shared
{
    public interface IServiceAppSettings
    {
        int NumberOfSubscribers { get; }
        string RabbitMqHostName { get; }
        string RabbitMqUsername { get; }
        string RabbitMqPassword { get; }
        string RabbitMqQueue { get; }


        string ServiceName { get; }
    }
}
