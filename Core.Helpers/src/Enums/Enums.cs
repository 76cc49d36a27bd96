// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Enums
{
    public interface IItemStatusList { }
    public class ItemStatusList : IItemStatusList { }
}
