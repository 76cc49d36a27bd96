/*
 * Marker interfaces that tell the two mass update queue readers apart.
 */
using Core.Services.Shared;

namespace MassUpdateByQueryService;

public interface IItemMassUpdateByQueryQueueReader : IQueueReader
{
}

public interface IItemMassUpdateByQueryCustomDataQueueReader : IQueueReader
{
}
