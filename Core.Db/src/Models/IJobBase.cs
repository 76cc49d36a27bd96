using Core.Db.Models.Enumerations;

namespace Core.Db.Models.Interfaces
{
    /// <summary>
    /// A stored job whose lifecycle JobManagement records.
    /// </summary>
    public interface IJobBase
    {
        JobStatusEnum Status { get; set; }
        DateTime? StartDate { get; set; }
        DateTime? CompleteDateTime { get; set; }
        string ErrorMessage { get; set; }
    }
}
