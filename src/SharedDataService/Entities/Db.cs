/*
 * Entity Framework context over the JSON and binary document tables, configured to use SQLite with
 * the connection string read from Config.
 */
using Peltara.Framework.EFCore;
using Microsoft.EntityFrameworkCore;

namespace Peltara.Client.SharedDataService.Entities {
    public class Db : AbstractGfContext {

        public DbSet<JsonDocument> JsonDocuments { get; set; }
        public DbSet<BinaryDocument> BinaryDocuments { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
           optionsBuilder.UseSqlite(Config.DbConnectionString);
        }
    }

}
