// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Transactions
{
    public interface ITransactionHelper { }
    public class TransactionHelper : ITransactionHelper { }
    public interface IItemTransactionHelper { }
    public class ItemTransactionHelper : IItemTransactionHelper { }
    public interface ITransactionUpdateHelper { }
    public class TransactionUpdateHelper : ITransactionUpdateHelper { }
    public interface IItemDispositionHistoryHelper { }
    public class ItemDispositionHistoryHelper : IItemDispositionHistoryHelper { }
}
