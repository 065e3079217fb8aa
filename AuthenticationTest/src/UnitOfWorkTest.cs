/*
 * Checks that constructing UnitOfWork with a second argument of true builds the database store.
 * Three tests read the connection string name from the membership, role or profile settings. Each
 * then drops the database, constructs a UnitOfWork and compares DatabaseExist before and after.
 * The last test drops two tables and checks that the providers can still write rows to them after
 * a second construction.
 */
using System.Collections.Specialized;
using System.Linq;
using AspAuthentication.Persistence;
using AspAuthentication.Providers;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace AuthenticationTest
{
    [TestClass]
    public class UnitOfWorkTest : TestBase
    {
        [TestMethod]
        public void LibraryCanCreateDatabaseIfNoneExistFromMembership()
        {
            var config = ReadMembershipConfig();
            NameValueCollection connectionStringCollection = config.Parameters;
            ConnectionStringName = connectionStringCollection["connectionStringName"];
            // DatabaseHelper always opens "ApplicationServices", so these before and after checks
            // prove creation only when the configured name reaches that same database.
            DatabaseHelper.DropDatabase();
            var before = DatabaseHelper.DatabaseExist;
            // The instance is not kept; only the side effect of construction matters.
            new UnitOfWork(ConnectionStringName, true);
            var after = DatabaseHelper.DatabaseExist;
            Assert.IsFalse(before);
            Assert.IsTrue(after);
        }

        [TestMethod]
        public void LibraryCanCreateDatabaseIfNoneExistFromRole()
        {
            var config = ReadRoleManagerConfig();
            NameValueCollection connectionStringCollection = config.Parameters;
            ConnectionStringName = connectionStringCollection["connectionStringName"];
            DatabaseHelper.DropDatabase();
            var before = DatabaseHelper.DatabaseExist;
            new UnitOfWork(ConnectionStringName, true);
            var after = DatabaseHelper.DatabaseExist;
            Assert.IsFalse(before);
            Assert.IsTrue(after);
        }

        [TestMethod]
        public void LibraryCanCreateDatabaseIfNoneExistFromProfile()
        {
            var config = ReadProfileConfig();
            NameValueCollection connectionStringCollection = config.Parameters;
            ConnectionStringName = connectionStringCollection["connectionStringName"];
            DatabaseHelper.DropDatabase();
            var before = DatabaseHelper.DatabaseExist;
            new UnitOfWork(ConnectionStringName, true);
            var after = DatabaseHelper.DatabaseExist;
            Assert.IsFalse(before);
            Assert.IsTrue(after);
        }

        [TestMethod]
        public void MissingTablesAreCreatedFromTheirScriptsAndTheProceduresRunAgainstThem()
        {
            ConnectionStringName = ReadMembershipConfig().Parameters["connectionStringName"];
            new UnitOfWork(ConnectionStringName, true);
            // Two tables are dropped from an existing database and UnitOfWork is then built again;
            // the row counts below can only succeed if both tables are back.
            DatabaseHelper.ExecuteSql("DROP TABLE DomainRoleDomainUsers; DROP TABLE ProfileItems;");
            new UnitOfWork(ConnectionStringName, true);
            CleanDatabase();

            var users = CreateTenTestUsers();
            CreateTestRoles();
            var roleProvider = new PortalRoleProvider();
            var settings = ReadRoleManagerConfig();
            roleProvider.Initialize(settings.Name, settings.Parameters);
            roleProvider.AddUsersToRoles(new[] { users[0].UserName }, TestRoles.ToArray());
            // One user joined to every test role gives TestRoles.Count join rows, and removing one
            // role leaves one fewer.
            Assert.AreEqual(TestRoles.Count, DatabaseHelper.CountTableRows("DomainRoleDomainUsers"));
            roleProvider.RemoveUsersFromRoles(new[] { users[0].UserName }, new[] { TestRoles[0] });
            Assert.AreEqual(TestRoles.Count - 1, DatabaseHelper.CountTableRows("DomainRoleDomainUsers"));
            CreateAuthenticatedProfilesForUsers(users.Take(1).ToList());
            // Profiles for that single user are expected to add four ProfileItems rows.
            Assert.AreEqual(4, DatabaseHelper.CountTableRows("ProfileItems"));
        }
    }
}
