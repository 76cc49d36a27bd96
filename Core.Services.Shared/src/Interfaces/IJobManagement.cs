/*
 * Job lifecycle operations: fetch and mark in progress, then record completion, completion without
 * changes, or error.
 */
namespace Core.Services.Shared.Interfaces
{
    public interface IJobManagement<T>
    {
        Task<T> GetJobAndMarkInProgress(long? jobId);

        Task MarkJobAsComplete(long jobId);
        Task MarkJobAsCompleteNoChanges(long jobId);
        Task MarkJobAsError(long jobId);
        Task MarkJobAsError(long jobId, string errorMessage);
    }
}
