/*
 * Asynchronous work performed on one raw queue message body.
 */
namespace Core.Services.Shared
{
    public interface IServiceWorker
    {
        Task Execute(byte[] payload, CancellationToken cancellationToken);
    }
}
