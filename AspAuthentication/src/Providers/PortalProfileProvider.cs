/*
 * Implements the ASP.NET ProfileProvider on top of an IUnitOfWork that is created lazily from
 * settings read in Initialize, so Initialize must run before any data call. A read looks up one
 * Profile by user name, authentication flag and application name. A write builds a new Profile
 * from the settings context and passes it to Create. The four search methods share one shape: they
 * filter by ApplicationName, by authentication state unless All is asked for, and by name or date
 * where given, then load every match, page in memory and map each Profile to a ProfileInfo. Bulk
 * deletes run parameterised SQL, a batch of stored-procedure calls, or a call on the unit of work.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Web.Profile;
using AspAuthentication.Core;
using AspAuthentication.Interfaces;
using AspAuthentication.Persistence;
using ProfileInfo = System.Web.Profile.ProfileInfo;

namespace AspAuthentication.Providers
{
    public class PortalProfileProvider : ProfileProvider, IPortalProfileProvider
    {
        /// <summary>
        /// The cached unit of work, which stays null until the UnitOfWork getter first runs.
        /// </summary>
        private IUnitOfWork _unitOfWork;

        public string ConnectionStringName { get; set; }

        /// <summary>
        /// Scopes lookups, searches and most deletes to one application, and SetPropertyValues
        /// stamps it on each saved profile.
        /// </summary>
        public override string ApplicationName { get; set; }

        public bool CreateDatabaseObjects { get; set; }

        public IUnitOfWork UnitOfWork
        {
            // Built once from ConnectionStringName and CreateDatabaseObjects as they stand at
            // first access; changing those properties later does not replace the cached instance.
            get { return _unitOfWork ?? (_unitOfWork = new UnitOfWork(ConnectionStringName, CreateDatabaseObjects)); }
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection settingsProperties)
        {
            string userName = context["UserName"].ToString();
            bool isAuthenticated = Convert.ToBoolean(context["IsAuthenticated"]);

            // User name, authenticated flag and application name must all match, so an anonymous
            // and an authenticated profile with the same name are looked up separately; the values
            // come straight from the retrieved Profile.
            var profile = UnitOfWork.RetrieveDomainObject<Profile>(p => p.Username == userName && p.Authenticated == isAuthenticated && p.ApplicationName == ApplicationName);
            return profile.PropertyValues;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection settingsPropertyValues)
        {
            // Starts from a fresh Profile filled from the context and the incoming values, without
            // loading the stored one, and hands it to Create.
            var item = new Profile().Populate(context).PopulatePropertyData(settingsPropertyValues);
            // One timestamp is taken so both dates are equal; DateTime.Now is local time, not UTC.
            var now = DateTime.Now;
            item.LastActivityDate = now;
            item.LastUpdatedDate = now;
            item.ApplicationName = ApplicationName;

            UnitOfWork.Create(item);
        }

        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            // The date goes as a parameter, so no culture's date pattern reaches the database.
            // The cast relies on Anonymous being 0 and Authenticated being 1.
            var sql = authenticationOption.Equals(ProfileAuthenticationOption.All) ? 
                "DELETE Profiles WHERE LastActivityDate < @p1 AND ApplicationName = @p2" :
                "DELETE Profiles WHERE Authenticated = @p0 AND LastActivityDate < @p1 AND ApplicationName = @p2";

            // The values fill @p0, @p1 and @p2 in the order passed, so for All the option value
            // still goes first to keep the date and the application name in their slots, even
            // though that SQL never reads @p0.
            return UnitOfWork.ExecuteSql(sql, (int)authenticationOption, userInactiveSinceDate, ApplicationName);
        }

        public override int DeleteProfiles(string[] userNames)
        {
            // Removal by name is left to the unit of work and scoped to this application.
            UnitOfWork.DeleteProfiles(userNames, ApplicationName);
            return 1;
        }

        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            var builder = new StringBuilder();
            foreach (ProfileInfo profile in profiles)
            {
                // Appends one EXECUTE per profile to a single batch; @authenticated is 1 for a
                // non-anonymous profile, a null name becomes empty, and each single quote is
                // doubled, so O'Neil is written as 'O''Neil' and stays inside the quoted literal.
                builder.AppendFormat("EXECUTE [dbo].[DeleteProfiles] @authenticated={0},@userName='{1}';", Convert.ToInt32(!profile.IsAnonymous), (profile.UserName ?? string.Empty).Replace("'", "''"));
            }

            // An empty collection leaves the builder empty, and then no SQL is sent.
            if (builder.Length > 0)
            {
                UnitOfWork.ExecuteSql(builder.ToString());
            }

            return 1;
        }

        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string userNameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            IList<Profile> profiles;
            if (authenticationOption.Equals(ProfileAuthenticationOption.All))
            {
                // Contains matches the fragment anywhere in the name, so "ann" matches "joanna",
                // and only profiles last active strictly before userInactiveSinceDate are kept.
                profiles = UnitOfWork.Search<Profile>(p => p.Username.Contains(userNameToMatch) && p.LastActivityDate < userInactiveSinceDate && p.ApplicationName == ApplicationName);
            }
            else
            {
                // This is reached only for Anonymous or Authenticated, which convert to false and
                // true.
                bool authenticated = Convert.ToBoolean(authenticationOption);
                profiles = UnitOfWork.Search<Profile>(p => p.Authenticated == authenticated && p.Username.Contains(userNameToMatch)
                                                          && p.LastActivityDate < userInactiveSinceDate && p.ApplicationName == ApplicationName);
            }

            var profileInfoCollection = new ProfileInfoCollection();
            // Paging runs in memory on the full match list: pageIndex 2 with pageSize 10 gives
            // Skip(20).Take(10), the 21st to 30th matches, and a negative page size also returns
            // everything; !Authenticated supplies the anonymous flag and ProfileData.Count the
            // size.
            foreach (ProfileInfo pi in (pageSize > 0 ? profiles.Skip(pageIndex * pageSize).Take(pageSize) : profiles).Select(profile => new ProfileInfo(
                profile.Username,
                !profile.Authenticated,
                profile.LastActivityDate,
                profile.LastActivityDate,
                profile.ProfileData.Count)))
            {
                profileInfoCollection.Add(pi);
            }

            // totalRecords counts every match; a page size of zero returns them all.
            totalRecords = profiles.Count;

            return profileInfoCollection;
        }

        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string userNameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            IList<Profile> profiles;
            if (authenticationOption.Equals(ProfileAuthenticationOption.All))
            {
                // With All, the only filters are the name fragment and the application, and no
                // date limit applies.
                profiles = UnitOfWork.Search<Profile>(p => p.Username.Contains(userNameToMatch) && p.ApplicationName == ApplicationName);
            }
            else
            {
                bool authenticated = Convert.ToBoolean(authenticationOption);
                profiles = UnitOfWork.Search<Profile>(p => p.Authenticated == authenticated && p.Username.Contains(userNameToMatch) && p.ApplicationName == ApplicationName);
            }

            var profileInfoCollection = new ProfileInfoCollection();
            // This uses the same in-memory paging as FindInactiveProfilesByUserName; a page past
            // the end, such as pageIndex 5 with pageSize 10 and 12 matches, yields an empty
            // collection while totalRecords is still 12.
            foreach (ProfileInfo pi in (pageSize > 0 ? profiles.Skip(pageIndex * pageSize).Take(pageSize) : profiles).Select(profile => new ProfileInfo(
                profile.Username,
                !profile.Authenticated,
                profile.LastActivityDate,
                profile.LastActivityDate,
                profile.ProfileData.Count)))
            {
                profileInfoCollection.Add(pi);
            }

            // The count is taken before paging, so callers can work out how many pages there are.
            totalRecords = profiles.Count;

            return profileInfoCollection;
        }

        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            IList<Profile> profiles;
            if (authenticationOption.Equals(ProfileAuthenticationOption.All))
            {
                // These filters are the same as in FindInactiveProfilesByUserName, without the
                // name fragment.
                profiles = UnitOfWork.Search<Profile>(p => p.LastActivityDate < userInactiveSinceDate && p.ApplicationName == ApplicationName);
            }
            else
            {
                bool authenticated = Convert.ToBoolean(authenticationOption);
                profiles = UnitOfWork.Search<Profile>(p => p.Authenticated == authenticated && p.LastActivityDate < userInactiveSinceDate && p.ApplicationName == ApplicationName);
            }

            var profileInfoCollection = new ProfileInfoCollection();
            foreach (ProfileInfo pi in (pageSize > 0 ? profiles.Skip(pageIndex * pageSize).Take(pageSize) : profiles).Select(profile => new ProfileInfo(
                profile.Username,
                !profile.Authenticated,
                profile.LastActivityDate,
                profile.LastActivityDate,
                profile.ProfileData.Count)))
            {
                profileInfoCollection.Add(pi);
            }

            // This counts every inactive match, not only the returned page.
            totalRecords = profiles.Count;

            return profileInfoCollection;
        }

        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            IList<Profile> profiles;
            if (authenticationOption.Equals(ProfileAuthenticationOption.All))
            {
                // With All, every profile of this application is loaded before paging.
                profiles = UnitOfWork.Search<Profile>(p => p.ApplicationName == ApplicationName);
            }
            else
            {
                bool authenticated = Convert.ToBoolean(authenticationOption);
                profiles = UnitOfWork.Search<Profile>(p => p.Authenticated == authenticated && p.ApplicationName == ApplicationName);
            }

            var profileInfoCollection = new ProfileInfoCollection();
            foreach (ProfileInfo pi in (pageSize > 0 ? profiles.Skip(pageIndex * pageSize).Take(pageSize) : profiles).Select(profile => new ProfileInfo(
                profile.Username,
                !profile.Authenticated,
                profile.LastActivityDate,
                profile.LastActivityDate,
                profile.ProfileData.Count)))
            {
                profileInfoCollection.Add(pi);
            }

            // This counts every profile matched above, not only the returned page.
            totalRecords = profiles.Count;

            return profileInfoCollection;
        }

        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            if (authenticationOption.Equals(ProfileAuthenticationOption.All))
            {
                // Filters the same way as GetAllInactiveProfiles but without paging; because of
                // the strict <, a profile last active exactly at userInactiveSinceDate is not
                // counted.
                return UnitOfWork.Search<Profile>(p => p.LastActivityDate < userInactiveSinceDate && p.ApplicationName == ApplicationName).Count();
            }

            bool authenticated = Convert.ToBoolean(authenticationOption);
            return UnitOfWork.Search<Profile>(p => p.LastActivityDate < userInactiveSinceDate && p.Authenticated == authenticated && p.ApplicationName == ApplicationName).Count();
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // ProviderBase.Initialize rejects a null or empty name, so a default is set first;
            // names of only whitespace are replaced too.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "PortalProfileProvider";
            }

            base.Initialize(name, config);
            // These three settings feed the lazy UnitOfWork getter, so they must be read here
            // before any data method runs; the Boolean read is given false as its third argument.
            ApplicationName = ConfigHelper.SafeConfigRead("applicationName", config);
            ConnectionStringName = ConfigHelper.SafeConfigRead("connectionStringName", config);
            CreateDatabaseObjects = ConfigHelper.SafeConfigBooleanRead("createDatabaseObjects", config, false);
        }
    }
}
