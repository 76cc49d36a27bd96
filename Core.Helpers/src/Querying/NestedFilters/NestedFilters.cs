// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Querying.NestedFilters
{
    public interface INestedFilterBuilder { }
    public class NestedFilterBuilder : INestedFilterBuilder { }
}
