// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Mongo
{
    public interface IMongoItemHandler { }
    public class MongoItemHandler : IMongoItemHandler { }
    public interface IMongoPersonHandler { }
    public class MongoPersonHandler : IMongoPersonHandler { }
    public interface IMongoFactory { }
    public class MongoFactory : IMongoFactory { }
    public interface IMongoSequenceHandler { }
    public class MongoSequenceHandler : IMongoSequenceHandler { }
}
