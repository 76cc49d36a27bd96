namespace Core.Db.Mongo
{
    public interface IMongoConfig { }

    public class ItemViewModelList
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// The values of one custom form on an item, by field name.
    /// </summary>
    public class FormDatumMongo
    {
        public string FormId { get; set; }
        public Dictionary<string, object> Data { get; set; }
        public long OrganizationId { get; set; }
        public long OfficeId { get; set; }
        public bool Active { get; set; }
    }

    public class ItemViewModel { }
    public class ItemHistoryMongo { }
}
