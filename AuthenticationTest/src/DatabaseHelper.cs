/*
 * Test helpers for direct database access. Each member opens its own TestDbContext on
 * "ApplicationServices", does one operation and disposes it, so no context or tracked entity is
 * shared between calls. Tests use these helpers to reset, probe or query the store behind the
 * providers, and TestDbContext supplies the model whose join tables the tests count.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using AspAuthentication.Core;

namespace AuthenticationTest
{
    public class DatabaseHelper
    {
        /// <summary>
        /// Any existing database is deleted first, so the result is always a new database built
        /// from the TestDbContext model.
        /// </summary>
        public static void CreateDatabase()
        {
            using (var db = new TestDbContext("ApplicationServices"))
            {
                if (db.Database.Exists())
                {
                    db.Database.Delete();
                }
                db.Database.Create();
            }
        }

        public static void DropDatabase()
        {
            using (var db = new TestDbContext("ApplicationServices"))
            {
                if (db.Database.Exists())
                {
                    db.Database.Delete();
                }
            }
        }

        /// <summary>
        /// Each read opens a fresh context and checks the store, so the value reflects drops or
        /// creations made since the last read.
        /// </summary>
        public static bool DatabaseExist
        {
            get
            {
                bool dbExists;
                using (var db = new TestDbContext("ApplicationServices"))
                {
                    dbExists = db.Database.Exists();
                }
                return dbExists;
            }
        }

        public static void ExecuteSql(string sqlCommand)
        {
            using (var db = new TestDbContext("ApplicationServices"))
            {
                db.Database.ExecuteSqlCommand(sqlCommand);
            }
        }

        /// <summary>
        /// SqlQuery runs lazily, so the rows are copied into the list inside the using block;
        /// enumerating them after the context is disposed would fail.
        /// </summary>
        public static IList<T> RetrieveEntitiesFromDatabase<T>(string sqlCommand) where T : class
        {
            var returnEntities = new List<T>();
            using (var db = new TestDbContext("ApplicationServices"))
            {
                returnEntities.AddRange(db.Database.SqlQuery<T>(sqlCommand));
            }
            return returnEntities;
        }

        public static int CountTableRows(string tablename)
        {
            int result;
            using (var db = new TestDbContext("ApplicationServices"))
            {
                // Doubling ] lets the name sit inside [ ] brackets, e.g. a]b becomes [a]]b]. A
                // null name becomes an empty one.
                var quotedName = (tablename ?? string.Empty).Replace("]", "]]");
                result = db.Database.SqlQuery<int>(string.Format("SELECT COUNT(*) FROM [{0}];", quotedName)).FirstOrDefault();
            }
            return result;
        }
    }

    public class TestDbContext : DbContext
    {
        public TestDbContext(string connectionString)
            : base(connectionString)
        {
            
        }
        /// <summary>
        /// The many-to-many links get fixed join table names, such as DomainRoleDomainUsers, which
        /// the tests count directly.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<DomainUser>().HasMany(u => u.DomainRoles).WithMany(r => r.DomainUsers).Map(m => m.ToTable("DomainRoleDomainUsers"));
            modelBuilder.Entity<Application>().HasMany(a => a.DomainUsers).WithMany(u => u.Applications).Map(m => m.ToTable("ApplicationDomainUsers"));
        }

        public DbSet<DomainUser> MembershipUsers { get; set; }
        public DbSet<DomainRole> DomainRoles { get; set; }
        public DbSet<Profile> Profiles { get; set; }
        public DbSet<ProfileItem> ProfileItems { get; set; }
    }
}
