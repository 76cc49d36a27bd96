/*
 * Enumerations for the status of a mass update request, a job status, and the action and model
 * type a workflow request carries.
 */
namespace Core.Db.Models.Enumerations
{
    public enum ActionByQueryStatusEnum
    {
        Queued,
        InProgress,
        Completed,
        Canceled,
        Error
    }

    public enum JobStatusEnum
    {
        InProgress,
        Complete,
        CompleteNoChanges,
        Error
    }

    public enum WorkflowActionEnum
    {
        Updated
    }

    public enum WorkflowTypeEnum
    {
        Item
    }
}
