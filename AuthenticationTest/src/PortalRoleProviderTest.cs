/*
 * MSTest suite for PortalRoleProvider, run against a real database. Setup builds a new provider
 * for each test, loads the role manager settings into TestBase fields and into Initialize, and
 * then calls CleanDatabase, so every test starts from the same store. Tests arrange users and
 * roles with TestBase helpers and act through the provider. They check results through the
 * provider itself, through TestMembershipProvider, or with raw queries and row counts from
 * DatabaseHelper.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Linq;
using AspAuthentication.Core;
using AspAuthentication.Providers;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace AuthenticationTest
{
    [TestClass]
    public class PortalRoleProviderTest : TestBase
    {
        private PortalRoleProvider _provider;

        /// <summary>
        /// The TestBase fields are copied from the same settings that are passed to Initialize,
        /// which lets CanInitializeProvider compare them with the provider's own properties.
        /// </summary>
        private void ReadConfigFile()
        {
            var settings = ReadRoleManagerConfig();
            ApplicationName = settings.Parameters["applicationName"];
            ConnectionStringName = settings.Parameters["connectionStringName"];
            Name = settings.Name;
            _provider.Initialize(settings.Name, settings.Parameters);
        }

        [TestInitialize]
        public void Setup()
        {
            _provider = new PortalRoleProvider();
            ReadConfigFile();
            // This is checked before CleanDatabase, so a provider without a UnitOfWork stops the
            // test before any data is touched.
            Assert.IsNotNull(_provider.UnitOfWork);
            CleanDatabase();
        }

        [TestMethod]
        public void CanInstantiateProvider()
        {
            Assert.IsNotNull(_provider);
        }

        [TestMethod]
        public void AddUsersToRoles()
        {
            //arrange
            var users = CreateTenTestUsers();
            var usernames = users.Select(domainUser => domainUser.UserName).ToArray();
            CreateTestRoles();

            //act
            _provider.AddUsersToRoles(usernames, TestRoles.ToArray());

            //assert
            var someUsersAssigned = false;
            var countUsers = 0;
            // Each user is read back through the membership provider and cast to DomainUser, so
            // its DomainRoles reflect what was stored; all ten users must hold every test role.
            foreach (var domainUser in usernames.Select(username => (DomainUser) TestMembershipProvider.GetUser(username, false)))
            {
                Assert.IsTrue(domainUser.DomainRoles.Count == TestRoles.Count);
                someUsersAssigned = true;
                countUsers++;
            }
            Assert.IsTrue(someUsersAssigned);
            Assert.AreEqual(10, countUsers);
        }

        [TestMethod]
        public void CreateRole()
        {
            // The test expects exactly one row afterwards, so the DomainRoles table must be empty
            // when the test starts.
            _provider.CreateRole(TestRoles[0]);
            var roles = DatabaseHelper.RetrieveEntitiesFromDatabase<DomainRole>("Select * from DomainRoles");
            Assert.IsTrue(roles.Count == 1);
            Assert.AreEqual(TestRoles[0], roles[0].RoleName);
        }

        [TestMethod]
        public void DeleteRole()
        {
            // DefaultRoles is emptied before any role is created, because the counts below expect
            // DomainRoles to hold exactly TestRoles.Count rows: n rows before the delete and n − 1
            // after it.
            _provider.DefaultRoles = new List<string>();
            foreach (var role in TestRoles)
            {
                _provider.CreateRole(role);
            }
            var beforeCount = DatabaseHelper.CountTableRows("DomainRoles");
            Assert.IsTrue(_provider.DeleteRole(TestRoles[0], true));
            var afterCount = DatabaseHelper.CountTableRows("DomainRoles");
            Assert.IsTrue(beforeCount == TestRoles.Count);
            Assert.IsTrue(afterCount == TestRoles.Count - 1);

            // A role that still has a user is kept when the caller asks to refuse that.
            var users = CreateTenTestUsers();
            _provider.AddUsersToRoles(new[] { users[0].UserName }, new[] { TestRoles[1] });
            try
            {
                // The second argument asks DeleteRole to refuse a role that has users.
                // TestRoles[1] now holds users[0], so a ProviderException is expected and the role
                // must still exist afterwards.
                _provider.DeleteRole(TestRoles[1], true);
            }
            catch (Exception e)
            {
                ThrownException = e;
            }
            Assert.IsInstanceOfType(ThrownException, typeof(ProviderException));
            Assert.IsTrue(_provider.RoleExists(TestRoles[1]));
        }

        [TestMethod]
        public void FindUsersInRole()
        {
            //arrange
            CreateTestRoles();
            var users = CreateTenTestUsers();
            // Skip(3).Take(4) assigns only the users at indexes 3 to 6 to every role, so searching
            // TestRoles[3] for "username" must return exactly those four.
            _provider.AddUsersToRoles(users.Select(u => u.UserName).Skip(3).Take(4).ToArray(), TestRoles.ToArray());
            //act
            var result = _provider.FindUsersInRole(TestRoles[3], "username");
            //assert
            Assert.AreEqual(4, result.Length);
        }

        [TestMethod]
        public void GetAllRoles()
        {
            //arrange
            CreateTestRoles();
            //act
            var result = _provider.GetAllRoles();
            //assert
            Assert.IsTrue(result.Any(r => TestRoles.Contains(r)));
            // The test uses >= rather than ==, so roles in the table beyond the test roles do not
            // fail it.
            Assert.IsTrue(result.Length >= TestRoles.Count);
        }

        [TestMethod]
        public void GetRolesForUser()
        {
            var users = CreateTenTestUsers();
            CreateTestRoles();
            // roles holds TestRoles from index 3 on, and usernames holds the users at indexes 5 to
            // 8. usernames[3] is users[8], which must end up with exactly roles.Length roles, e.g.
            // two when there are five test roles.
            var roles = TestRoles.Skip(3).ToArray();
            var usernames = users.Select(u => u.UserName).Skip(5).Take(4).ToArray();
            _provider.AddUsersToRoles(usernames, roles);
            var result = _provider.GetRolesForUser(usernames[3]);
            Assert.IsTrue(result.Any(r => roles.Contains(r)));
            Assert.AreEqual(roles.Length, result.Length);
        }

        [TestMethod]
        public void GetUsersInRole()
        {
            var users = CreateTenTestUsers();
            CreateTestRoles();
            var roles = TestRoles.Skip(3).ToArray();
            var usernames = users.Select(u => u.UserName).Skip(5).Take(4).ToArray();

            _provider.AddUsersToRoles(usernames, roles);

            // roles[0] is TestRoles[3], which each of the four assigned users holds, so the result
            // must list exactly four names.
            var result = _provider.GetUsersInRole(roles[0]);
            Assert.IsTrue(result.Any(u => usernames.Contains(u)));
            Assert.AreEqual(usernames.Length, result.Length);
        }

        [TestMethod]
        public void CanInitializeProvider()
        {
            // This list must match the provider's DefaultRoles after Initialize in count and
            // members; order is not checked.
            var defaultRoles = new List<string>
                                {
                                    "RoleA",
                                    "RoleB",
                                    "RoleC",
                                    "RoleD",
                                };
            
            Assert.AreEqual(ApplicationName, _provider.ApplicationName);
            Assert.AreEqual(Name, _provider.Name);
            Assert.AreEqual(ConnectionStringName, _provider.ConnectionStringName);
            Assert.IsTrue(defaultRoles.Count == _provider.DefaultRoles.Count);
            foreach (var defaultRole in defaultRoles)
            {
                Assert.IsTrue(_provider.DefaultRoles.Contains(defaultRole));
            }
        }

        [TestMethod]
        public void IsUserInRole()
        {
            //arrange
            var users = CreateTenTestUsers();
            CreateTestRoles();
            _provider.AddUsersToRoles(users.Select(u => u.UserName).ToArray(), TestRoles.ToArray());

            //act
            var result = _provider.IsUserInRole(users[2].UserName, TestRoles[3]);

            //assert
            Assert.IsTrue(result);
        }

        [TestMethod]
        public void IsUserInRoleReturnsFalse()
        {
            //arrange
            var users = CreateTenTestUsers();
            // Users and roles exist but none is assigned, so the same query that passes in
            // IsUserInRole must return false here.
            CreateTestRoles();
           
            //act
            var result = _provider.IsUserInRole(users[2].UserName, TestRoles[3]);

            //assert
            Assert.IsFalse(result);
        }

        [TestMethod]
        public void RemoveUsersFromRoles()
        {
            var users = CreateTenTestUsers();
            CreateTestRoles();
            var usernames = users.Select(u => u.UserName).ToArray();
            var roles = TestRoles.ToArray();
            _provider.AddUsersToRoles(usernames, roles);
            // DomainRoleDomainUsers is the join table mapped in TestDbContext; removing every user
            // from every role must leave it empty.
            Assert.IsTrue(DatabaseHelper.CountTableRows("DomainRoleDomainUsers") > 0);
            _provider.RemoveUsersFromRoles(usernames, roles);
            Assert.AreEqual(0, DatabaseHelper.CountTableRows("DomainRoleDomainUsers"));
        }

        [TestMethod]
        public void RoleExists()
        {
            //arrange
            CreateTestRoles();

            //act
            var result = _provider.RoleExists(TestRoles[3]);

            //assert
            Assert.IsTrue(result);
        }

        [TestMethod]
        public void RoleExistsReturnsFalseForNonExistingRole()
        {
            //arrange
            CreateTestRoles();

            //act
            var result = _provider.RoleExists(TestRoles[3] + "false");

            //assert
            Assert.IsFalse(result);
        }
    }
}
