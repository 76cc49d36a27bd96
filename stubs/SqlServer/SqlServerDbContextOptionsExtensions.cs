// Stand-in for the SQL Server provider of EF Core, which has no server here: UseSqlServer hands the
// connection string, which names a SQLite file, on to the SQLite provider.
namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder,
            string connectionString) where TContext : DbContext
        {
            return optionsBuilder.UseSqlite(connectionString);
        }
    }
}
