/*
 * Queue message for a custom data mass update: which request, the form datum to write, a list of
 * field names and whether to overwrite.
 */
using Core.Db.Mongo;

namespace Core.Helpers.Querying.ListQueries
{
    public class ItemMassUpdateByQueryCustomDataRequest
    {
        public long MassUpdateByQueryId { get; set; }
        public FormDatumMongo FormDatum { get; set; }
        public List<string> MissingFormFields { get; set; }
        public bool OverwriteForm { get; set; }
    }
}
