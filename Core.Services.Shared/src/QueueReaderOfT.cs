using System.Text;
using Core.Helpers.General;
using Microsoft.Extensions.Logging;

namespace Core.Services.Shared
{
    /// <summary>
    /// Reads messages whose bodies are the UTF-8 JSON of T, and hands each one to Execute.
    /// </summary>
    public abstract class QueueReader<T> : QueueReader
    {
        private readonly IJsonConverter _jsonConverter;

        protected QueueReader(IServiceAppSettings appSettings, IJsonConverter jsonConverter, ILogger logger)
            : base(appSettings, logger)
        {
            _jsonConverter = jsonConverter;
        }

        protected override Task Handle(byte[] payload, CancellationToken cancellationToken)
        {
            return Execute(_jsonConverter.ConvertToModel<T>(Encoding.UTF8.GetString(payload)));
        }

        protected abstract Task Execute(T data);
    }
}
