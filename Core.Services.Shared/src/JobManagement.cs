/*
 * Moves jobs of type T through their status lifecycle in the tracker database. Each method creates
 * a fresh context from the factory, loads the job by key, sets its status and a UTC timestamp, and
 * saves, so no context is shared between calls. A job missing from the set raises an Exception
 * naming its id. GetJobAndMarkInProgress also throws when it is given no id.
 */
using Core.Db;
using Core.Db.Models.Enumerations;
using Core.Db.Models.Interfaces;
using Core.Services.Shared.Interfaces;

namespace Core.Services.Shared
{
    /// <summary>
    /// The IJobBase constraint lets Status, the dates and ErrorMessage be set on any job type
    /// through the interface.
    /// </summary>
    public class JobManagement<T>: IJobManagement<T> where T: class, IJobBase
    {
        private readonly Func<TrackerContext> _dbFactory;

        public JobManagement(Func<TrackerContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public async Task<T> GetJobAndMarkInProgress(long? jobId)
        {
            if (!jobId.HasValue)
            {
                throw new Exception("Job not found");
            }

            using var db = _dbFactory.Invoke();
            var job = db.Set<T>().Find(jobId.Value);
            if(job==null)
            {
                db.Dispose();
                throw new Exception(GetJobNotFoundMessage(jobId.Value));
            }
            job.Status=JobStatusEnum.InProgress;
            job.StartDate = DateTime.UtcNow;
            await db.SaveChangesAsync();

            // The returned entity came from a context that is disposed when this method exits, so
            // later edits to it are not saved through that context.
            return job;            
        }

        public async Task MarkJobAsComplete(long jobId)
        {
            using var db = _dbFactory.Invoke();
            var job = db.Set<T>().Find(jobId);
            if (job == null)
            {
                db.Dispose();
                throw new Exception(GetJobNotFoundMessage(jobId));
            }
            job.Status=JobStatusEnum.Complete;
            job.CompleteDateTime = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        public async Task MarkJobAsCompleteNoChanges(long jobId)
        {
            using var db = _dbFactory.Invoke();
            var job = db.Set<T>().Find(jobId);
            if (job == null)
            {
                db.Dispose();
                throw new Exception(GetJobNotFoundMessage(jobId));
            }
            job.Status=JobStatusEnum.CompleteNoChanges;
            job.CompleteDateTime = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        public async Task MarkJobAsError(long jobId)
        {
            // An error recorded without a message stores an empty string in ErrorMessage, not
            // null.
            await MarkJobAsError(jobId, string.Empty);
        }

        public async Task MarkJobAsError(long jobId, string errorMessage)
        {
            using var db = _dbFactory.Invoke();
            var job = db.Set<T>().Find(jobId);
            if(job==null)
            {
                db.Dispose();
                throw new Exception(GetJobNotFoundMessage(jobId));
            }
            job.Status=JobStatusEnum.Error;
            job.ErrorMessage = errorMessage;
            // Error jobs also get CompleteDateTime, so that field marks when a job ended, whatever
            // the outcome.
            job.CompleteDateTime = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        private static string GetJobNotFoundMessage(long jobId)
        {
            return $"Job with id {jobId} not found";
        }
    }
}
