/*
 * Plain entity classes with no behavior: a mass update request holding its owner ids, saved query
 * and status, a named service with its last response time, and an item history row for a changed
 * item. A static class holds a service name constant whose value equals its own identifier.
 */
using Core.Db.Models.Enumerations;

namespace Core.Db.Models
{
    /// <summary>
    /// A mass update request: Query is the saved search, as JSON, whose items are updated.
    /// </summary>
    public class ItemMassUpdateQuery
    {
        public long Id { get; set; }
        public long OrganizationId { get; set; }
        public long OfficeId { get; set; }
        public long UserId { get; set; }
        public string Query { get; set; }
        public ActionByQueryStatusEnum Status { get; set; }
        public string StatusText { get; set; }
    }

    public class SystemService
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public DateTime LastResponseTime { get; set; }
    }

    public class ItemHistory
    {
        public long Id { get; set; }
        public long ItemId { get; set; }
        public long OrganizationId { get; set; }
        public long OfficeId { get; set; }
        public long UserId { get; set; }
        /// <summary>
        /// Filled from DateTime.UtcNow by SetItemHistory, so the stored value is UTC.
        /// </summary>
        public DateTime Date { get; set; }
    }

    public static class SystemServiceName
    {
        public const string ItemMassUpdateByQueryQueueReader = "ItemMassUpdateByQueryQueueReader";
    }
}
