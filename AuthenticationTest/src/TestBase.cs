/*
 * Shared groundwork for provider tests: fixed sample user values, readers that pull provider
 * settings out of the system.web membership, roleManager and profile configuration sections, and
 * helpers that seed and wipe the test database. Each seeding helper builds and initializes its own
 * Portal provider from the first entry of the matching section, then creates ten users, four roles
 * or profiles with four items apiece. CreateAuthenticatedProfilesForUsers takes the list
 * CreateTenTestUsers returns, so users are created before their profiles. CleanDatabase deletes
 * the rows these helpers leave behind, and TestMembershipProvider keeps one lazily built
 * membership provider per instance.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web.Configuration;
using System.Web.Security;
using AspAuthentication.Core;
using AspAuthentication.Providers;
using DomainUser = AspAuthentication.Core.DomainUser;

namespace AuthenticationTest
{
    public abstract class TestBase
    {
        #region private members
        /// <summary>
        /// Backing field for TestMembershipProvider; it stays null until that property is first
        /// read.
        /// </summary>
        private PortalMembershipProvider _membershipProvider;

        /// <summary>
        /// Passed as the provider name of every SampleMembershipUser.
        /// </summary>
        protected const string ProviderName = "PortalMembershipProvider";
        protected const string UserName = "Username";
        /// <summary>
        /// Shares its value with UserName; SampleMembershipUser passes UserName as the provider
        /// user key, and that key is reused for every user created by CreateTenTestUsers.
        /// </summary>
        protected const string ProviderUserKey = "Username";
        protected const string Emailaddress = "EmailAddress@test.com";
        protected const string PasswordQuestion = "PasswordQuestion";
        protected const string Comment = "Comment";
        protected const string Password = "password";
        protected const string PasswordAnswer = "passwordAnswer";
        protected const bool IsApproved = true;
        protected const bool IsLockedOut = false;
        /// <summary>
        /// Captured once when the instance is built, so all five dates in SampleMembershipUser are
        /// equal for the life of that instance.
        /// </summary>
        protected readonly DateTime TestTime = DateTime.Now;

        protected Exception ThrownException;
        /// <summary>
        /// Four role names; CreateTestRoles creates each of them in this order.
        /// </summary>
        protected List<string> TestRoles = new List<string>{ "user","administrator","moderator","poweruser"};
        /// <summary>
        /// Written as an out argument by every CreateUser call in CreateTenTestUsers, so after it
        /// returns this holds only the status of the tenth user.
        /// </summary>
        protected MembershipCreateStatus Status;

        protected string ConnectionStringName;
        protected string Name;
        protected string ApplicationName;
        #endregion

        #region Helpers
        /// <summary>
        /// Returns a new MembershipUser on every read, with UserName as both the user name and the
        /// provider user key, and TestTime for every date.
        /// </summary>
        protected MembershipUser SampleMembershipUser
        {
            get
            {
                return new MembershipUser(ProviderName,UserName,UserName,Emailaddress,PasswordQuestion,Comment,IsApproved,IsLockedOut,TestTime,TestTime,TestTime,TestTime,TestTime);
            }
        }

        /// <summary>
        /// Reads the roleManager section of the application configuration and returns the provider
        /// entry at index, where 0 is the first listed provider; if the section is absent
        /// GetSection returns null and reading Providers throws.
        /// </summary>
        protected ProviderSettings ReadRoleManagerConfig(int index = 0)
        {
            var roleProviderSection = (RoleManagerSection)ConfigurationManager.GetSection("system.web/roleManager");
            var providerSettings = roleProviderSection.Providers[index];
            return providerSettings;
        }

        /// <summary>
        /// Same lookup as ReadRoleManagerConfig, against the membership section.
        /// </summary>
        protected ProviderSettings ReadMembershipConfig(int index = 0)
        {
            var membershipSection = (MembershipSection)ConfigurationManager.GetSection("system.web/membership");
            var providerSettings = membershipSection.Providers[index];
            return providerSettings;
        }

        /// <summary>
        /// Same lookup against the profile section.
        /// </summary>
        protected ProviderSettings ReadProfileConfig(int index = 0)
        {
            var profileSection = (ProfileSection) ConfigurationManager.GetSection("system.web/profile");
            var providerSettings = profileSection.Providers[index];
            return providerSettings;
        }

        /// <summary>
        /// Creates Username0 through Username9 through a fresh provider initialized from the first
        /// membership entry, all sharing one password, email address, question and answer, and
        /// returns them cast to DomainUser in creation order.
        /// </summary>
        protected IList<DomainUser> CreateTenTestUsers()
        {
            var providerSettings = ReadMembershipConfig(0);
            var membershipProvider = new PortalMembershipProvider();
            membershipProvider.Initialize(providerSettings.Name, providerSettings.Parameters);
            var users = new List<DomainUser>();
            for (int i = 0; i < 10; i++)
            {
                var username = String.Format("{0}{1}", UserName, i);
                // SampleMembershipUser is read three times here, so three throwaway MembershipUser
                // objects are built per iteration just to supply the question, the approval flag
                // and the key.
                users.Add((DomainUser)membershipProvider.CreateUser(username, Password, Emailaddress, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved, SampleMembershipUser.ProviderUserKey, out Status));
            }
            return users;
        }
        
        /// <summary>
        /// Creates each of the TestRoles through a provider initialized from the first roleManager
        /// entry; nothing is returned.
        /// </summary>
        protected void CreateTestRoles()
        {
            var provider = new PortalRoleProvider();
            ProviderSettings providerSettings = ReadRoleManagerConfig(0);
            provider.Initialize(providerSettings.Name,providerSettings.Parameters);
            foreach (var role in TestRoles)
            {
                provider.CreateRole(role);
            }
        }

        /// <summary>
        /// Gives every user in the list a profile marked authenticated with TimeZone, Latitude,
        /// Longitude and Color items, saves each through a provider built from the first profile
        /// entry, and returns the profiles in the same order as users.
        /// </summary>
        protected IList<Profile> CreateAuthenticatedProfilesForUsers(IList<DomainUser> users)
        {
            ProviderSettings providerSettings = ReadProfileConfig(0);
            var profileProvider = new PortalProfileProvider();
            profileProvider.Initialize(providerSettings.Name,providerSettings.Parameters);
            var profiles = new List<Profile>();
            foreach (var domainUser in users)
            {
                var profile = new Profile
                                  {
                                      Username = domainUser.UserName,
                                      Authenticated = true,
                                      ProfileData = new List<ProfileItem>()
                                                        {
                                                            new ProfileItem
                                                                {
                                                                    Name="TimeZone",
                                                                    Value="GMT"
                                                                }
                                                            ,new ProfileItem
                                                                 {
                                                                  Name="Latitude",
                                                                  Value="23.3"
                                                              },new ProfileItem
                                                                 {
                                                                  Name="Longitude",
                                                                  Value="34.04"
                                                              }
                                                              ,new ProfileItem
                                                                 {
                                                                  Name="Color",
                                                                  Value="Teal"
                                                              }
                                                        }
                                  };
                profiles.Add(profile);
                // Saving reads the profile's own SettingsContext and PropertyValues, so it comes
                // after the initializer has set Username, Authenticated and ProfileData.
                profileProvider.SetPropertyValues(profile.SettingsContext,profile.PropertyValues);
            }
            return profiles;
        }

        /// <summary>
        /// Builds and saves a single unauthenticated profile under the user name Anonymous,
        /// carrying the same four items as the authenticated ones.
        /// </summary>
        protected Profile CreateAnonymousProfilesForUsers()
        {
            ProviderSettings providerSettings = ReadProfileConfig(0);
            var profileProvider = new PortalProfileProvider();
            profileProvider.Initialize(providerSettings.Name, providerSettings.Parameters);
            var profile = new Profile
            {
                Username = "Anonymous",
                Authenticated = false,
                ProfileData = new List<ProfileItem>
                                  {
                                      new ProfileItem
                                      {
                                          Name = "TimeZone",
                                          Value = "GMT"
                                      }
                                      , new ProfileItem
                                            {
                                                Name = "Latitude",
                                                Value = "23.3"
                                            },
                                      new ProfileItem
                                          {
                                              Name = "Longitude",
                                              Value = "34.04"
                                          }
                                      , new ProfileItem
                                            {
                                                Name = "Color",
                                                Value = "Teal"
                                            }
                                  }
            };
            profileProvider.SetPropertyValues(profile.SettingsContext, profile.PropertyValues);
            return profile;
        }

        protected void CleanDatabase()
        {
            // Runs as one batch that clears DomainRoleDomainUsers and ProfileItems before
            // Profiles, DomainRoles and DomainUsers; keep that order if those tables are linked by
            // foreign keys.
            DatabaseHelper.ExecuteSql("Delete DomainRoleDomainUsers; Delete ProfileItems; Delete Profiles;Delete DomainRoles;Delete DomainUsers;");
        }

        /// <summary>
        /// Builds and initializes the provider from the first membership entry on the first read,
        /// then returns that same object on later reads of this instance.
        /// </summary>
        protected PortalMembershipProvider TestMembershipProvider
        {
            get
            {
               if (_membershipProvider == null)
               {
                   _membershipProvider = new PortalMembershipProvider();
                   var providerSettings = ReadMembershipConfig(0);
                   _membershipProvider.Initialize(providerSettings.Name,providerSettings.Parameters);
               }
                return _membershipProvider;
            }
        }

        #endregion
    }
}
