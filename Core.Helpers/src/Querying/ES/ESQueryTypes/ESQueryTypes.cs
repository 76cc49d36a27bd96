// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Querying.ES.ESQueryTypes
{
    public interface IESQueryTypesBuilder { }
    public class ESQueryTypesBuilder : IESQueryTypesBuilder { }
}
