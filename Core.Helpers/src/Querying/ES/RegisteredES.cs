using Core.Db.ElasticSearch;

// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Querying.ES
{
    public interface IGetSortFieldHandler<T> { }
    public class ItemGetSortFieldHandler : IGetSortFieldHandler<ItemViewModelES> { }
    public class NoteGetSortFieldHandler : IGetSortFieldHandler<NoteViewModelES> { }
}
