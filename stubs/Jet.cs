// Stand-in for EntityFrameworkCore.Jet, which no registry here serves and whose Access engine runs on Windows only:
// the connection string's Data Source is opened as an SQLite database.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.EntityFrameworkCore
{
    public static class JetDbContextOptionsBuilderExtensions
    {
        public static DbContextOptionsBuilder UseJet(this DbContextOptionsBuilder optionsBuilder, string connectionString)
        {
            var dataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
            // Keys other than Data Source are dropped here, while the real UseJet passes the whole
            // string to its provider.
            return optionsBuilder.UseSqlite(new SqliteConnectionStringBuilder { DataSource = dataSource }.ToString());
        }
    }
}
