// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Tasks
{
    public interface ITasksHelper { }
    public class TasksHelper : ITasksHelper { }
}
