/*
 * Opens one Access database file per instance through the Jet provider for Entity Framework Core
 * and exposes its MACRecords table. The file path is fixed at construction and used when the
 * context configures itself.
 */
using Microsoft.EntityFrameworkCore;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Repository.Model;

namespace Braroro.Elvovia.TC.Omnia.InstationAdapter.Repository
{
    internal class MyDbContext : DbContext
    {
        private readonly string databasePath;
        public DbSet<MACRecords> MACRecords { get; set; }

        public MyDbContext(string databasePath)
        {
            this.databasePath = databasePath;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
           string connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + databasePath + ";Persist Security Info=False;";
           optionsBuilder.UseJet(connectionString);
        }
    }
}
