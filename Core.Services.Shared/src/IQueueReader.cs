/*
 * Queue consumer contract: start on a queue and fail exchange, then stop.
 */
namespace Core.Services.Shared
{
    public interface IQueueReader
    {
        void Start();
        void Start(string queue, string failExchange);
        void Stop();
    }
}
