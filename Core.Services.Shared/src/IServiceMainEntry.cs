/*
 * Service entry point that starts several queue readers and later stops them.
 */
namespace Core.Services.Shared
{
    public interface IServiceMainEntry
    {
        void Start();
        void Start(int numberOfSubscribers, Func<IQueueReader> readerFactory, string queue, string failExchange);
        void Stop();
    }
}
