using Core.Db.Models;
using Microsoft.EntityFrameworkCore;

namespace Core.Db
{
    /// <summary>
    /// The tracker database. The tables it maps are created by TrackerContext.sql.
    /// </summary>
    public class TrackerContext : DbContext
    {
        public TrackerContext(DbContextOptions<TrackerContext> options) : base(options)
        {
        }

        public DbSet<ItemMassUpdateQuery> ItemMassUpdateQueries { get; set; }
        public DbSet<SystemService> SystemServices { get; set; }
        public DbSet<ItemHistory> ItemHistories { get; set; }
    }
}
