// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Querying.Mongo
{
    public interface IMongoSearchHelpers { }
    public class MongoSearchHelpers : IMongoSearchHelpers { }
    public interface IMongoSearchOrderByCustomField { }
    public class MongoSearchOrderByCustomField : IMongoSearchOrderByCustomField { }
}
