// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.People
{
    public interface IPersonHelper { }
    public class PersonHelper : IPersonHelper { }
}
