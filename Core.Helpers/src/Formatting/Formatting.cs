/*
 * Empty interfaces and classes with no members; each formatting helper class implements its
 * matching interface, and the two entity helpers close the generic interface over ItemViewModel
 * and ItemHistoryMongo.
 */
using Core.Db.Mongo;

// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Formatting
{
    public interface IEntityExtendedFormattingHelper<T> { }
    public class ItemFormattingHelper : IEntityExtendedFormattingHelper<ItemViewModel> { }
    public class ItemHistoryFormattingHelper : IEntityExtendedFormattingHelper<ItemHistoryMongo> { }
    public interface IUserFormattingHelper { }
    public class UserFormattingHelper : IUserFormattingHelper { }
    public interface IPersonFormattingHelper { }
    public class PersonFormattingHelper : IPersonFormattingHelper { }
    public interface IDateFormattingHelper { }
    public class DateFormattingHelper : IDateFormattingHelper { }
}
