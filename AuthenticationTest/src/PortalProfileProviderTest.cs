/*
 * Integration tests for PortalProfileProvider that run against a real database through TestBase
 * and DatabaseHelper. Before each test, Setup builds a new provider, initializes it from the
 * profile configuration at index 0 and calls CleanDatabase, so every test starts from the same
 * store. Most tests then create ten users with authenticated profiles plus one anonymous profile,
 * which gives eleven rows in the Profiles table. They check how the delete, find, count, get and
 * save calls filter by authentication option, inactivity cutoff, user name and paging. A second
 * provider with a different application name checks that operations stay within one application.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Provider;
using System.Linq;
using System.Web.Profile;
using AspAuthentication.Core;
using AspAuthentication.Providers;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace AuthenticationTest
{
    [TestClass]
    public class PortalProfileProviderTest : TestBase
    {
        /// <summary>
        /// Provider under test. Setup replaces it with a new, initialized instance before every
        /// test, so no provider instance is shared between tests.
        /// </summary>
        private PortalProfileProvider _provider;
        /// <summary>
        /// Cutoff one day after this test class instance is built. Because it lies in the future,
        /// the delete tests expect every profile they create to fall before it and count as
        /// inactive.
        /// </summary>
        private readonly DateTime _testUserInactiveSinceDate = DateTime.Now.AddDays(1);

        /// <summary>
        /// Loads the profile configuration at index 0 and copies its application name, connection
        /// string name and provider name into the inherited properties that the Initialize test
        /// compares against. It then initializes _provider with the same name and parameters, so
        /// _provider must already exist when this runs, which Setup ensures.
        /// </summary>
        private void ReadConfigFile()
        {
            var settings = ReadProfileConfig(0);
            ApplicationName = settings.Parameters["applicationName"];
            ConnectionStringName = settings.Parameters["connectionStringName"];
            Name = settings.Name;
            _provider.Initialize(settings.Name, settings.Parameters);
        }

        /// <summary>
        /// A provider on the same database for an application no test saves profiles for.
        /// </summary>
        private PortalProfileProvider OtherApplicationProvider()
        {
            var settings = ReadProfileConfig(0);
            var provider = new PortalProfileProvider();
            provider.Initialize(settings.Name, settings.Parameters);
            // Set after Initialize, so it replaces the configured application name but keeps the
            // configured connection. The tests expect this provider to see and delete none of the
            // profiles saved under the configured name.
            provider.ApplicationName = "OtherApplication";
            return provider;
        }

        [TestInitialize]
        public void Setup()
        {
            // A new provider for each test. UnitOfWork is only expected to be non-null after
            // ReadConfigFile has initialized it.
            _provider = new PortalProfileProvider();
            ReadConfigFile();
            Assert.IsNotNull(_provider.UnitOfWork);
            // Runs after the provider is ready, so each test starts from the same database state.
            // GetAllProfilesReturnsZeroWhenSystemHasNoProfileSaved relies on no profiles being
            // left over.
            CleanDatabase();
        }

        /// <summary>
        /// Puts all eleven stored profiles (ten authenticated plus the anonymous one) into one
        /// ProfileInfoCollection and expects DeleteProfiles to leave the Profiles table empty.
        /// </summary>
        [TestMethod]
        public void DeleteProfiles()
        {
            //Given
            var users = CreateTenTestUsers();
            var profiles = CreateAuthenticatedProfilesForUsers(users);
            var anonymousProfile = 
                CreateAnonymousProfilesForUsers();
            // Ten authenticated profiles and one anonymous profile give eleven rows. Checking this
            // first makes the final count a real difference from a known start.
            Assert.AreEqual(11, DatabaseHelper.CountTableRows("Profiles"));
            var pic = new ProfileInfoCollection();
            foreach (var profile in profiles)
            {
                // Each ProfileInfo is built from the stored profile's user name and anonymous
                // flag; the activity date is passed for both the activity and update dates and the
                // item count stands in for size, so deletion must match on name and flag rather
                // than on these values.
                var pi = new ProfileInfo(
                    profile.Username,
                    !profile.Authenticated,
                    profile.LastActivityDate,
                    profile.LastActivityDate,
                    profile.ProfileData.Count);
                pic.Add(pi);
            }
            // IsAnonymous is the inverse of Authenticated, so this entry is flagged anonymous and
            // must remove the anonymous row too.
            var apPi = new ProfileInfo(
                    anonymousProfile.Username,
                    !anonymousProfile.Authenticated,
                    anonymousProfile.LastActivityDate,
                    anonymousProfile.LastActivityDate,
                    anonymousProfile.ProfileData.Count);
            pic.Add(apPi);

            //When
            _provider.DeleteProfiles(pic);

            //Then
            Assert.AreEqual(0 ,DatabaseHelper.CountTableRows("Profiles"));
        }

        
        /// <summary>
        /// Lists only the ten authenticated profiles, so the one anonymous row must survive: 11 -
        /// 10 = 1.
        /// </summary>
        [TestMethod]
        public void DeleteAuthenticatedProfiles()
        {
            //Given
            var users = CreateTenTestUsers();
            var profiles =
                CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            Assert.AreEqual(11, DatabaseHelper.CountTableRows("Profiles"));
            var pic = new ProfileInfoCollection();
            foreach (var profile in profiles)
            {
                var pi = new ProfileInfo(
                    profile.Username,
                    !profile.Authenticated,
                    profile.LastActivityDate,
                    profile.LastActivityDate,
                    profile.ProfileData.Count);
                pic.Add(pi);
            }
            //When
            _provider.DeleteProfiles(pic);

            //Then
            Assert.AreEqual(1, DatabaseHelper.CountTableRows("Profiles"));
        }
        
        /// <summary>
        /// Lists only the anonymous profile, so the ten authenticated rows remain: 11 - 1 = 10.
        /// </summary>
        [TestMethod]
        public void DeleteAnonymousProfiles()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            var anonymousProfile =
                CreateAnonymousProfilesForUsers();
            Assert.AreEqual(11, DatabaseHelper.CountTableRows("Profiles"));
            var pic = new ProfileInfoCollection();
            
                // IsAnonymous comes out true here from !Authenticated, so this entry is matched as
                // the anonymous profile.
                var pi = new ProfileInfo(
                    anonymousProfile.Username,
                    !anonymousProfile.Authenticated,
                    anonymousProfile.LastActivityDate,
                    anonymousProfile.LastActivityDate,
                    anonymousProfile.ProfileData.Count);
                pic.Add(pi);
            
            //When
            _provider.DeleteProfiles(pic);

            //Then
            Assert.AreEqual(10, DatabaseHelper.CountTableRows("Profiles"));
        }

        /// <summary>
        /// Checks that deleting by inactivity stays within the provider's application name and does
        /// not depend on the thread's culture.
        /// </summary>
        [TestMethod]
        public void DeleteInactiveProfiles()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            var cutoffDate  = _testUserInactiveSinceDate;
            Assert.AreEqual(11, DatabaseHelper.CountTableRows("Profiles"));


            //When
            // Another application's provider deletes none of them.
            OtherApplicationProvider().DeleteInactiveProfiles(ProfileAuthenticationOption.All, cutoffDate);
            // Still eleven rows, so the other provider's deletion touched nothing saved under the
            // configured application. The configured provider below must then remove all eleven.
            Assert.AreEqual(11, DatabaseHelper.CountTableRows("Profiles"));
            // A server whose culture writes dates in German deletes them as well.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE formats dates day first, unlike the invariant culture. The test expects the
            // cutoff to be applied the same way under it and every row to be deleted.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                _provider.DeleteInactiveProfiles(ProfileAuthenticationOption.All, cutoffDate);
            }
            finally
            {
                // Restoring the saved culture in finally keeps the German setting from leaking
                // into later tests on this thread, even if the delete call throws.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }

            //Then
            Assert.AreEqual(0, DatabaseHelper.CountTableRows("Profiles"));
        }
        
        /// <summary>
        /// With the Authenticated option only the ten authenticated profiles are older than the
        /// future cutoff and deleted, which leaves the anonymous row.
        /// </summary>
        [TestMethod]
        public void DeleteInactiveAuthenticatedProfiles()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            var cutoffDate = _testUserInactiveSinceDate;
            Assert.AreEqual(11, DatabaseHelper.CountTableRows("Profiles"));


            //When
            _provider.DeleteInactiveProfiles(ProfileAuthenticationOption.Authenticated, cutoffDate);

            //Then
            Assert.AreEqual(1, DatabaseHelper.CountTableRows("Profiles"));
        }

        /// <summary>
        /// Setup has already built and initialized the provider, so this only checks its runtime
        /// type.
        /// </summary>
        [TestMethod]
        public void CanInstantiatePortalProfileProvider()
        {
            //Then
            Assert.IsInstanceOfType(_provider, typeof(PortalProfileProvider));
        }


        /// <summary>
        /// Deleting by the ten user names removes their authenticated profiles. The anonymous
        /// profile's name is not among them, so one row is left.
        /// </summary>
        [TestMethod]
        public void DeleteProfilesByUsername()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            // Only the ten created users' names are collected, not the anonymous profile's name.
            var usernames = users.Select(u => u.UserName).ToArray();
            Assert.AreEqual(11, DatabaseHelper.CountTableRows("Profiles"));
            //When
            // Another application's provider deletes none of them.
            OtherApplicationProvider().DeleteProfiles(usernames);
            Assert.AreEqual(11, DatabaseHelper.CountTableRows("Profiles"));
            // The same names through the configured application's provider now remove the ten
            // matching rows.
            _provider.DeleteProfiles(usernames);
            //Then
            Assert.AreEqual(1, DatabaseHelper.CountTableRows("Profiles"));
        }

        [TestMethod]
        public void DeleteProfilesByUsernameOneUser()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            // Skip(2).Take(1) picks only the third user's name, so one profile is removed: 11 - 1
            // = 10.
            var usernames = users.Select(u => u.UserName).Skip(2).Take(1).ToArray();
            Assert.AreEqual(11, DatabaseHelper.CountTableRows("Profiles"));
            //When
            _provider.DeleteProfiles(usernames);
            //Then

            Assert.AreEqual(10, DatabaseHelper.CountTableRows("Profiles"));
        }

        /// <summary>
        /// Passes page index 0 with page size 0 and expects the result not to be cut short. Only
        /// one stored profile carries users[3]'s name.
        /// </summary>
        [TestMethod]
        public void FindInactiveProfilesByUserName()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            var userNameToMatch = users[3].UserName;
            // The cutoff is now, so a profile created earlier in this test counts as inactive. The
            // anonymous profile's name differs, so totalRecords is 1.
            var now = DateTime.Now;
            const int pageIndex = 0;
            const int pageSize = 0;

            //When
            int totalRecords;
            var infoCollection = _provider.FindInactiveProfilesByUserName(
                ProfileAuthenticationOption.All,
                userNameToMatch,
                now,
                pageIndex,
                pageSize,
                out totalRecords);

            //Then
            Assert.AreEqual(1, totalRecords);
            Assert.AreEqual(1, infoCollection.Count);
        }

        /// <summary>
        /// Matching users[3]'s name with the All option finds that user's one authenticated
        /// profile. totalRecords and the returned collection agree because a page size of 0 is
        /// expected to return every match.
        /// </summary>
        [TestMethod]
        public void FindProfilesByUserName()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            var userNameToMatch = users[3].UserName;
            const int pageIndex = 0;
            const int pageSize = 0;

            //When
            int totalRecords;
            var infoCollection = _provider.FindProfilesByUserName(
                ProfileAuthenticationOption.All,
                userNameToMatch,
                pageIndex,
                pageSize,
                out totalRecords);

            //Then
            Assert.AreEqual(1, totalRecords);
            Assert.AreEqual(1, infoCollection.Count);
        }

        /// <summary>
        /// The same search restricted to authenticated profiles still finds that user's one
        /// profile.
        /// </summary>
        [TestMethod]
        public void FindAuthenticatedProfilesByUserName()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            var userNameToMatch = users[3].UserName;
            const int pageIndex = 0;
            const int pageSize = 0;

            //When
            int totalRecords;
            var infoCollection = _provider.FindProfilesByUserName(
                ProfileAuthenticationOption.Authenticated,
                userNameToMatch,
                pageIndex,
                pageSize,
                out totalRecords);

            //Then
            Assert.AreEqual(1, totalRecords);
            Assert.AreEqual(1, infoCollection.Count);
        }

        /// <summary>
        /// The name belongs to an authenticated profile, so filtering by Anonymous must exclude it.
        /// Both the total and the collection are empty, which shows the option filters in addition
        /// to the name.
        /// </summary>
        [TestMethod]
        public void FindNonExitingAnonymousProfilesByUserName()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            var userNameToMatch = users[3].UserName;
            const int pageIndex = 0;
            const int pageSize = 0;

            //When
            int totalRecords;
            var infoCollection = _provider.FindProfilesByUserName(
                ProfileAuthenticationOption.Anonymous,
                userNameToMatch,
                pageIndex,
                pageSize,
                out totalRecords);

            //Then
            Assert.AreEqual(0, totalRecords);
            Assert.AreEqual(0, infoCollection.Count);
        }
        [TestMethod]
        public void FindAnonymousProfilesByUserName()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            var anonymousProfile = CreateAnonymousProfilesForUsers();
            // Searches by the anonymous profile's own user name, so the Anonymous option finds
            // exactly that one profile.
            var userNameToMatch = anonymousProfile.Username;
            const int pageIndex = 0;
            const int pageSize = 0;

            //When
            int totalRecords;
            var infoCollection = _provider.FindProfilesByUserName(
                ProfileAuthenticationOption.Anonymous,
                userNameToMatch,
                pageIndex,
                pageSize,
                out totalRecords);

            //Then
            Assert.AreEqual(1, totalRecords);
            Assert.AreEqual(1, infoCollection.Count);
        }
        
        /// <summary>
        /// With the cutoff at now, all eleven profiles created earlier in the test count as
        /// inactive under the All option, and page size 0 returns all of them.
        /// </summary>
        [TestMethod]
        public void GetAllInactiveProfiles()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            const int pageIndex = 0;
            const int pageSize = 0;
            const ProfileAuthenticationOption authenticationOption = ProfileAuthenticationOption.All;
            var now = DateTime.Now;

            //When
            int totalRecords;
            var infoCollection = _provider.GetAllInactiveProfiles(authenticationOption, now, pageIndex, pageSize, out 
                totalRecords);

            //Then
            Assert.AreEqual(11, totalRecords);
            Assert.AreEqual(11, infoCollection.Count);

        }

        /// <summary>
        /// Same cutoff with the Authenticated option: ten of the eleven profiles, without the
        /// anonymous one.
        /// </summary>
        [TestMethod]
        public void GetAllInactiveAuthenticatedProfiles()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            const int pageIndex = 0;
            const int pageSize = 0;
            const ProfileAuthenticationOption authenticationOption = ProfileAuthenticationOption.Authenticated;
            var now = DateTime.Now;

            //When
            int totalRecords;
            var infoCollection = _provider.GetAllInactiveProfiles(authenticationOption, now, pageIndex, pageSize, out
                totalRecords);

            //Then
            Assert.AreEqual(10, totalRecords);
            Assert.AreEqual(10, infoCollection.Count);

        }

        /// <summary>
        /// Same cutoff with the Anonymous option: only the single anonymous profile.
        /// </summary>
        [TestMethod]
        public void GetAllInactiveAnonymousProfiles()
        {
            //Given
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            const int pageIndex = 0;
            const int pageSize = 0;
            const ProfileAuthenticationOption authenticationOption = ProfileAuthenticationOption.Anonymous;
            var now = DateTime.Now;

            //When
            int totalRecords;
            var infoCollection = _provider.GetAllInactiveProfiles(authenticationOption, now, pageIndex, pageSize, out
                totalRecords);

            //Then
            Assert.AreEqual(1, totalRecords);
            Assert.AreEqual(1, infoCollection.Count);

        }

        /// <summary>
        /// Creates no profiles, so after Setup the store is expected to be empty. The call must
        /// then return an empty collection rather than null, because Count is read on it, and
        /// report totalRecords as 0.
        /// </summary>
        [TestMethod]
        public void GetAllProfilesReturnsZeroWhenSystemHasNoProfileSaved()
        {
            //Given
            const ProfileAuthenticationOption authenticationOption = 
                ProfileAuthenticationOption.Authenticated;
            const  int pageIndex = 0;
            const int pageSize = 0;
            const int expectedTotalRecords = 0;

            //When
            int totalRecords;
            var infoCollection = _provider.GetAllProfiles(
                authenticationOption, 
                pageIndex,
                pageSize, 
                out totalRecords);

            //Then
            Assert.AreEqual(expectedTotalRecords, totalRecords);
            Assert.AreEqual(0, infoCollection.Count);

        }

        /// <summary>
        /// Checks that a page size of 0 returns everything, that a real page returns only its
        /// slice, and that another application sees nothing.
        /// </summary>
        [TestMethod]
        public void GetAllProfiles()
        {
            //GIVEN
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            const int pageIndex = 0;
            const int pageSize = 0;
            const ProfileAuthenticationOption authenticationOption = ProfileAuthenticationOption.All;
           

            //WHEN
            int totalRecords;
            var infoCollection = _provider.GetAllProfiles(
                authenticationOption, 
                pageIndex, 
                pageSize, 
                out totalRecords);
            
            //THEN
            Assert.AreEqual(11, totalRecords);
            Assert.AreEqual(11, infoCollection.Count);
            // The second page of ten holds the last profile.
            Assert.AreEqual(1, _provider.GetAllProfiles(authenticationOption, 1, 10, out totalRecords).Count);
            // totalRecords counts every matching profile (eleven), not only the one on this page.
            // Page index 1 with size 10 skips the first ten.
            Assert.AreEqual(11, totalRecords);
            // Another application's provider sees none of them.
            Assert.AreEqual(0, OtherApplicationProvider().GetAllProfiles(authenticationOption, pageIndex, pageSize, out totalRecords).Count);
        }

        
         /// <summary>
         /// The Authenticated option returns the ten user profiles and excludes the anonymous one.
         /// </summary>
         [TestMethod]
         public void GetAllAuthenticatedProfiles()
         {
             //GIVEN
             var users = CreateTenTestUsers();
             CreateAuthenticatedProfilesForUsers(users);
             CreateAnonymousProfilesForUsers();
             const int pageIndex = 0;
             const int pageSize = 0;
             const ProfileAuthenticationOption authenticationOption = ProfileAuthenticationOption.Authenticated;


             //WHEN
             int totalRecords;
             var infoCollection = _provider.GetAllProfiles(
                 authenticationOption,
                 pageIndex,
                 pageSize,
                 out totalRecords);

             //THEN
             Assert.AreEqual(10, totalRecords);
             Assert.AreEqual(10, infoCollection.Count);
         }


         /// <summary>
         /// The Anonymous option returns only the single anonymous profile.
         /// </summary>
         [TestMethod]
         public void GetAllAnonymousProfiles()
         {
             //GIVEN
             var users = CreateTenTestUsers();
             CreateAuthenticatedProfilesForUsers(users);
             CreateAnonymousProfilesForUsers();
             const int pageIndex = 0;
             const int pageSize = 0;
             const ProfileAuthenticationOption authenticationOption = ProfileAuthenticationOption.Anonymous;


             //WHEN
             int totalRecords;
             var infoCollection = _provider.GetAllProfiles(
                 authenticationOption,
                 pageIndex,
                 pageSize,
                 out totalRecords);

             //THEN
             Assert.AreEqual(1, totalRecords);
             Assert.AreEqual(1, infoCollection.Count);
             // ProfileInfoCollection is indexed by user name, so the anonymous profile is expected
             // to be stored under the name "Anonymous" and reported with IsAnonymous set.
             Assert.IsTrue(infoCollection["Anonymous"].IsAnonymous);
         }
        


        /// <summary>
        /// Count-only counterpart of GetAllInactiveProfiles: with the cutoff at now, all eleven
        /// profiles count.
        /// </summary>
        [TestMethod]
        public void GetNumberOfInactiveProfiles()
        {
            //GIVEN
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            var now = DateTime.Now;
                
            //WHEN
            var totalRecords = 
            _provider.GetNumberOfInactiveProfiles(
                ProfileAuthenticationOption.All,now);
            //THEN
            Assert.AreEqual(11,totalRecords);

        }
        

        /// <summary>
        /// The Authenticated option counts only the ten user profiles.
        /// </summary>
        [TestMethod]
        public void GetNumberOfInactiveAuthenticatedProfiles()
        {
            //GIVEN
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            var now = DateTime.Now;

            //WHEN
            var totalRecords =
            _provider.GetNumberOfInactiveProfiles(
                ProfileAuthenticationOption.Authenticated, now);
            //THEN
            Assert.AreEqual(10, totalRecords);

        }

        /// <summary>
        /// The Anonymous option counts only the one anonymous profile.
        /// </summary>
        [TestMethod]
        public void GetNumberOfInactiveAnonymousProfiles()
        {
            //GIVEN
            var users = CreateTenTestUsers();
            CreateAuthenticatedProfilesForUsers(users);
            CreateAnonymousProfilesForUsers();
            var now = DateTime.Now;

            //WHEN
            var totalRecords =
            _provider.GetNumberOfInactiveProfiles(
                ProfileAuthenticationOption.Anonymous, now);
            //THEN
            Assert.AreEqual(1, totalRecords);

        }

        /// <summary>
        /// Requests an empty SettingsPropertyCollection, yet expects every value the first profile
        /// stored to come back. Each value must match by name, have an equal value and be typed
        /// string, so the result reflects the stored items rather than the requested properties.
        /// </summary>
        [TestMethod]
        public void GetPropertyValues()
        {
            //GIVEN
            var users = CreateTenTestUsers();
            var profiles = CreateAuthenticatedProfilesForUsers(users);
            var profile = profiles[0];
            var properties = new SettingsPropertyCollection();


            //WHEN
            var propertValues = _provider.GetPropertyValues(profile.SettingsContext, properties);

            //THEN
            int identifiedItemCounter = 0;
            // For each saved value, finds the returned value with the same name. The inner loop
            // stops at the first match, and the test fails when no returned value has that name.
            foreach(SettingsPropertyValue settingsPropertyValue in profile.PropertyValues)
            {
                var match = false;
                var sprop = settingsPropertyValue;
                foreach (
                    var spv in
                        propertValues.Cast<SettingsPropertyValue>().Where(item => item.Name.Equals(sprop.Name)))
                {
                    Assert.AreEqual(settingsPropertyValue.PropertyValue, spv.PropertyValue);
                    Assert.AreEqual(typeof(string), spv.Property.PropertyType);
                    match = true;
                    break;
                }
                Assert.IsTrue(match);
                identifiedItemCounter++;
            }

            // Ties the number of matched values to the number the profile holds, so every stored
            // value was found.
            Assert.AreEqual(profile.PropertyValues.Count, identifiedItemCounter);

        }



        /// <summary>
        /// ReadConfigFile copied these values from the same configuration the provider was
        /// initialized with, so the provider must report them unchanged.
        /// </summary>
        [TestMethod]
        public void Initialize()
        {
            //THEN
            Assert.AreEqual(ApplicationName, _provider.ApplicationName);
            Assert.AreEqual(Name, _provider.Name);
            Assert.AreEqual(ConnectionStringName, _provider.ConnectionStringName);
        }

        /// <summary>
        /// Saves a new authenticated profile for users[3] through its settings context and property
        /// values. Expects one profile row and one ProfileItems row per item, which makes four
        /// here.
        /// </summary>
        [TestMethod]
        public void SetPropertyValues()
        {
            //GIVE
            var users = CreateTenTestUsers();
            string userName = users[3].UserName;
            var profile = new Profile
                {
                    Username = userName,
                    Authenticated = true,
                    ProfileData =
                        new List<ProfileItem>
                            {
                                new ProfileItem {Name = "TimeZone", Value = "GMT"},
                                new ProfileItem {Name = "Latitude", Value = "23.3"},
                                new ProfileItem {Name = "Longitude", Value = "34.04"},
                                new ProfileItem {Name = "Color", Value = "Teal"}
                            }
                };

            //WHEN
            _provider.SetPropertyValues(profile.SettingsContext, profile.PropertyValues);

            //THEN
            Assert.IsTrue(DatabaseHelper.CountTableRows("profiles") == 1);
            Assert.IsTrue(DatabaseHelper.CountTableRows("ProfileItems") == 4);
            // Reads back the only profile row to check the stored name, authentication flag and
            // application name.
            var returnedProfle = DatabaseHelper.RetrieveEntitiesFromDatabase<Profile>("Select * from profiles").First();
            Assert.AreEqual(userName, returnedProfle.Username);
            Assert.IsTrue(returnedProfle.Authenticated);
            // The initializer above sets no ApplicationName, and the test expects the stored one
            // to equal the provider's.
            Assert.AreEqual(_provider.ApplicationName, returnedProfle.ApplicationName);
        }

        /// <summary>
        /// Saving the same profile twice must update rather than add: still one profile row and
        /// four items, not two rows and eight items.
        /// </summary>
        [TestMethod]
        public void SetPropertyValuesTwice()
        {
            //GIVE
            var users = CreateTenTestUsers();
            string userName = users[3].UserName;
            var profile = new Profile
            {
                Username = userName,
                Authenticated = true,
                ProfileData =
                    new List<ProfileItem>
                            {
                                new ProfileItem {Name = "TimeZone", Value = "GMT"},
                                new ProfileItem {Name = "Latitude", Value = "23.3"},
                                new ProfileItem {Name = "Longitude", Value = "34.04"},
                                new ProfileItem {Name = "Color", Value = "Teal"}
                            }
            };

            //WHEN
            _provider.SetPropertyValues(profile.SettingsContext, profile.PropertyValues);
            // This second save with identical values is the case under test.
            _provider.SetPropertyValues(profile.SettingsContext, profile.PropertyValues);

            //THEN
            Assert.IsTrue(DatabaseHelper.CountTableRows("profiles") == 1);
            Assert.IsTrue(DatabaseHelper.CountTableRows("ProfileItems") == 4);
            var returnedProfle = DatabaseHelper.RetrieveEntitiesFromDatabase<Profile>("Select * from profiles").First();
            Assert.AreEqual(userName, returnedProfle.Username);
            Assert.IsTrue(returnedProfle.Authenticated);
            Assert.AreEqual(_provider.ApplicationName, returnedProfle.ApplicationName);
        }

    }
}
