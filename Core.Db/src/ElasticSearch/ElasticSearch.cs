using Core.Db.Mongo;

namespace Core.Db.ElasticSearch
{
    public interface IElasticSearchConfig
    {
        string[] ElasticSearchUri { get; }
        string ItemsIndex { get; }
    }

    /// <summary>
    /// An item document as stored in the items index.
    /// </summary>
    public class ItemViewModelES
    {
        public Dictionary<string, FormDatumMongo> FormData { get; set; }
    }

    public class CaseViewModelES { }
    public class PersonViewModelES { }
    public class NoteViewModelES { }
}
