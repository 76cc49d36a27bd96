// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Users
{
    public interface IUserHelper { }
    public class UserHelper : IUserHelper { }
}
