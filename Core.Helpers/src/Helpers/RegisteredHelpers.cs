// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Helpers
{
    public interface IPropUtils { }
    public class PropUtils : IPropUtils { }
    public interface IItemHelper { }
    public class ItemHelper : IItemHelper { }
    public interface IDateTimeHelper { }
    public class DateTimeHelper : IDateTimeHelper { }
    public interface IFormHelper { }
    public class FormHelper : IFormHelper { }
    public interface IItemHistoryHelper { }
    public class ItemHistoryHelper : IItemHistoryHelper { }
}
