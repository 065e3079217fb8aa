/*
 * Implements the ASP.NET role provider over a unit of work that is built lazily from settings read
 * in Initialize. Membership checks load a user by name and inspect its role list, and listings
 * search users or roles. Adding and removing memberships builds a single batch of stored-procedure
 * EXECUTE statements, doubling any quotes, and runs it in one ExecuteSql call. Initialize must run
 * before other calls, because the unit of work captures ConnectionStringName and
 * CreateDatabaseObjects on first access. It also creates any missing roles named in the
 * semicolon-separated defaultRoles setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Linq;
using System.Text;
using System.Web.Security;
using AspAuthentication.Interfaces;
using AspAuthentication.Persistence;
using AspAuthentication.Core;
using AspAuthentication.Exceptions;

namespace AspAuthentication.Providers
{
    public class PortalRoleProvider : RoleProvider, IPortalRoleProvider
    {
        public string ConnectionStringName { get; set; }
        public bool CreateDatabaseObjects { get; set; }
        public IList<String> DefaultRoles { get; set; }
        public override string ApplicationName { get; set; }

        private IUnitOfWork _unitOfWork;
        public IUnitOfWork UnitOfWork
        {
            get
            {
                // Built only once, so changing ConnectionStringName or CreateDatabaseObjects after
                // the first access has no effect on the instance in use.
                if (_unitOfWork == null)
                {
                    _unitOfWork = new UnitOfWork(ConnectionStringName, CreateDatabaseObjects);
                }
                return _unitOfWork;
            }
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            // Roles are matched in memory with string Equals, which is ordinal and case-sensitive,
            // so "Admin" does not match "admin".
            return this.UnitOfWork.RetrieveDomainObject<DomainUser>(du => du.UserName == username).DomainRoles
                .Where(ur => ur.RoleName.Equals(roleName)).Count() > 0;
        }

        public override string[] GetRolesForUser(string username)
        {
            IList<DomainRole> usersRoles = this.UnitOfWork.RetrieveDomainObject<DomainUser>(du => du.UserName == username).DomainRoles;
            return usersRoles.Select(domainRole => domainRole.RoleName).ToArray();
        }

        public override void CreateRole(string roleName)
        {
            this.UnitOfWork.Create<DomainRole>(new DomainRole { RoleName = roleName });
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            // Because && short-circuits, the GetUsersInRole search runs only when
            // throwOnPopulatedRole is true.
            if (throwOnPopulatedRole && GetUsersInRole(roleName).Length > 0)
            {
                throw new ProviderException("Cannot delete a populated role.");
            }

            this.UnitOfWork.DeleteDomainRole(roleName);
            // Returns true whenever DeleteDomainRole returns without throwing.
            return true;
        }

        public override bool RoleExists(string roleName)
        {
            try
            {
                // The loaded role is discarded, and only whether this lookup throws
                // EntityNotFoundException decides the result.
                this.UnitOfWork.RetrieveDomainObject<DomainRole>(r => r.RoleName == roleName);
            }
            catch (EntityNotFoundException)
            {
                return false;
            }
            return true;
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            // Every user is paired with every role, so 2 users and 3 roles give 6 EXECUTE
            // statements sent in one call.
            StringBuilder sbAllSql = new StringBuilder();

            foreach (var username in usernames)
            {
                foreach (var rolename in roleNames)
                {
                    sbAllSql.AppendFormat("EXECUTE [dbo].[InsertDomainRoleDomainUsers] @roleName='{0}',@userName='{1}';", EscapeSqlLiteral(rolename), EscapeSqlLiteral(username));
                }
            }

            // An empty usernames or roleNames array leaves the builder empty, so no SQL is sent.
            if (sbAllSql.Length > 0)
            {
                this.UnitOfWork.ExecuteSql(sbAllSql.ToString());
            }
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            StringBuilder sbAllSql = new StringBuilder();

            foreach (var username in usernames)
            {
                foreach (var rolename in roleNames)
                    sbAllSql.AppendFormat("EXECUTE [dbo].[DeleteDomainRoleDomainUsers] @roleName='{0}',@userName='{1}';", EscapeSqlLiteral(rolename), EscapeSqlLiteral(username));
            }

            // As in AddUsersToRoles, nothing runs when either array is empty.
            if (sbAllSql.Length > 0)
            {
                this.UnitOfWork.ExecuteSql(sbAllSql.ToString());
            }
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubling single quotes keeps a value inside its quoted literal, so a'b becomes a''b.
            // A null value stays null, and AppendFormat renders it as empty text, giving ''.
            return value == null ? null : value.Replace("'", "''");
        }

        public override string[] GetUsersInRole(string roleName)
        {
            // Returns the names of users whose role list contains a role named exactly roleName.
            IList<DomainUser> domainUsersWithRoleName = UnitOfWork.Search<DomainUser>(u => u.DomainRoles.Any(r => r.RoleName == roleName));
            return domainUsersWithRoleName.Select(user => user.UserName).ToArray();
        }

        public override string[] GetAllRoles()
        {
            // The null filter is passed to Search unchanged, and names are projected from whatever
            // roles it returns.
            IList<DomainRole> allRoles = UnitOfWork.Search<DomainRole>(null);
            return allRoles.Select(r => r.RoleName).ToArray();
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            // Contains is a substring match, so "ann" matches "joanne", and the user must also
            // hold the named role.
            IList<DomainUser> usersInRole = this.UnitOfWork.Search<DomainUser>(u => u.UserName.Contains(usernameToMatch) && u.DomainRoles.Any(r => r.RoleName == roleName));
            return usersInRole.Select(user => user.UserName).ToArray();
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            // These settings are assigned before anything touches UnitOfWork, so the lazy getter
            // sees them.
            this.ApplicationName = ConfigHelper.SafeConfigRead("applicationName", config);
            this.ConnectionStringName = ConfigHelper.SafeConfigRead("connectionStringName", config);
            this.CreateDatabaseObjects = ConfigHelper.SafeConfigBooleanRead("createDatabaseObjects", config, false);

            String defaultRoleNames = ConfigHelper.SafeConfigRead("defaultRoles", config, null);
            this.DefaultRoles = new List<String>();
            if (!String.IsNullOrWhiteSpace(defaultRoleNames))
            {
                // For "Admin; ;Editor;", the split gives "Admin", " ", "Editor", and the trim and
                // length filter then drop the blank entry.
                String[] defaultRoleNameArray = defaultRoleNames.Split(new String[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (String defaultRoleName in defaultRoleNameArray.Select((s) => s.Trim()).Where((s) => { return s.Length > 0; }))
                {
                    this.DefaultRoles.Add(defaultRoleName);
                    // On first use, this call builds the unit of work with the settings read
                    // above. Existing roles are left alone, and only missing ones are created.
                    if (!this.RoleExists(defaultRoleName))
                    {
                        this.CreateRole(defaultRoleName);
                    }
                }
            }
        }
    }
}
