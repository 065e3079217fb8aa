/*
 * Runs MSTest checks of PortalMembershipProvider against a real database. The database is created
 * once per assembly. Before each test, Setup builds a new provider, copies the first membership
 * config entry into fields and base-class properties, initializes the provider with that same
 * entry, and cleans the database. Most tests act through the provider, then read DomainUsers rows
 * straight from the database with DatabaseHelper to compare stored values before and after the
 * call. Failure tests store the caught exception in the shared ThrownException member and then
 * assert on its type. The paging totals assume the table holds only the rows the test itself
 * created.
 */
using System;
using System.Configuration.Provider;
using System.Linq;
using AspAuthentication.Core;
using AspAuthentication.Exceptions;
using AspAuthentication.Providers;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Web.Configuration;
using System.Web.Security;


namespace AuthenticationTest
{
    [TestClass]
    public class PortalMembershipProviderTest :TestBase
    {
        /// <summary>
        /// These fields keep the raw configuration values so that CanInitializeProviderFromConfig
        /// can compare each provider property against the source it was initialized from.
        /// </summary>
        private string _description;
        private bool _enablePasswordReset;
        private bool _enablePasswordRetrieval;
        private int _maxInvalidPasswordAttempts;
        private int _minRequiredNonAlphanumericCharacters;
        private int _minRequiredPasswordLength;
        private int _passwordAttemptWindow;
        private string _passwordStrengthRegularExpression;
        private bool _requiresQuestionAndAnswer;
        private bool _requiresUniqueEmail;
        /// <summary>
        /// A missing or unparseable passwordFormat leaves this at the enum default, which is Clear.
        /// </summary>
        private MembershipPasswordFormat _passwordFormat;
      

        //This reads the config file to initialize the provider
        private void ReadConfigFile()
        {
            // Entry 0 is the main provider configuration; entry 1 is a second configuration that
            // GetPassword and the hashed-password test load into their own instances.
            var provider = ReadMembershipConfig(0);
            // This name/value collection is read into the fields below and then handed unchanged
            // to Initialize, so the expected values and the provider's settings come from the same
            // source.
            var providerCofing = provider.Parameters;
            ApplicationName = providerCofing["applicationName"];
            _description = providerCofing["description"];
            // Convert.ToBoolean returns false for a missing key, and the ToInt32 calls below
            // return 0 for one, so an absent setting still yields an expected value. A present but
            // malformed value throws FormatException and fails Setup.
            _enablePasswordReset = Convert.ToBoolean(providerCofing["enablePasswordReset"]);
            _enablePasswordRetrieval = Convert.ToBoolean(providerCofing["enablePasswordRetrieval"]);
            _maxInvalidPasswordAttempts = Convert.ToInt32(providerCofing["maxInvalidPasswordAttempts"]);
            _minRequiredNonAlphanumericCharacters = Convert.ToInt32(providerCofing["minRequiredNonAlphanumericCharacters"]);
            _minRequiredPasswordLength = Convert.ToInt32(providerCofing["minRequiredPasswordLength"]);
            _passwordAttemptWindow = Convert.ToInt32(providerCofing["passwordAttemptWindow"]);
            // The parse ignores case, so "hashed" and "Hashed" both give Hashed. On failure
            // TryParse writes the default into the out field, which is Clear.
            Enum.TryParse(providerCofing["passwordFormat"], true, out _passwordFormat);
            _passwordStrengthRegularExpression = providerCofing["passwordStrengthRegularExpression"];
            _requiresQuestionAndAnswer = Convert.ToBoolean(providerCofing["requiresQuestionAndAnswer"]);
            _requiresUniqueEmail = Convert.ToBoolean(providerCofing["requiresUniqueEmail"]);
            ConnectionStringName =  providerCofing["connectionStringName"];
            // Name, ApplicationName and ConnectionStringName are base-class members, so later
            // tests can use them without reading the configuration again.
            Name = provider.Name;

            // This needs Provider to exist already, which is why Setup constructs it before
            // calling ReadConfigFile.
            Provider.Initialize(provider.Name, provider.Parameters);


        }

        
        //The provider to be tested. 
        private PortalMembershipProvider Provider { get; set; }

        
        #region Setup and Teardown

        //This is run once before any test in the assembly.
        //It loads the database schema
        [AssemblyInitialize]
        public static void AssemblyInit(TestContext context)
        {
            // MSTest calls this static method once before any test in the assembly, including
            // tests of other classes, so every test shares one schema.
            DatabaseHelper.CreateDatabase();
        }

        
        #endregion

        //This is the code run before each test.
        [TestInitialize]
        public  void Setup()
        {
            // Each test gets a new instance, so provider settings or ApplicationName changes made
            // in one test cannot reach the next.
            Provider = new PortalMembershipProvider();
            ReadConfigFile();
            // Fails early if initialization did not produce a UnitOfWork, so a configuration
            // problem shows up here and not as a confusing failure inside a test.
            Assert.IsNotNull(Provider.UnitOfWork);
            // Runs after the provider is ready, so every test starts from the same database state
            // whatever the previous test left behind.
            CleanDatabase();
            
        }

        [TestMethod]
        public void CanInstantiateProvider()
        {
            Assert.IsNotNull(Provider);
        }

        [TestMethod]
        public void CanChangePassword()
        {
            Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                                SampleMembershipUser.ProviderUserKey, out Status);
            // Snapshot of the stored row before the change. First throws if CreateUser did not
            // write the row, which fails the test at this point.
            var results =
                DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            var changePasswordStatus = Provider.ChangePassword(UserName, Password, "newpassword");
            var results2 =
               DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            Assert.IsTrue(changePasswordStatus);
            // Compares stored values, so the test passes whatever format the password is kept in,
            // as long as the stored form changes.
            Assert.AreNotEqual(results.Password, results2.Password);
            // After the change, the old password must be refused with a false return, not an
            // exception.
            Assert.IsFalse(Provider.ChangePassword(UserName, Password, "otherpassword"));
        }

        [TestMethod]
        public void CanChangePasswordQuestionAndAnswer()
        {
            Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
             // Stored row before the change, used below to show which columns moved.
             var results =
                DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            var changePasswordStatus = Provider.ChangePasswordQuestionAndAnswer(UserName, Password, "new Password Question", "new password answer");
              var results2 =
               DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            Assert.IsTrue(changePasswordStatus);
            // The stored password must be left as it was; only the question and answer columns may
            // change.
            Assert.AreEqual(results.Password, results2.Password);
            Assert.AreNotEqual(results.PasswordQuestion, results2.PasswordQuestion);
            Assert.AreNotEqual(results.PasswordAnswer, results2.PasswordAnswer);
            // A wrong current password must make the call return false, not throw.
            Assert.IsFalse(Provider.ChangePasswordQuestionAndAnswer(UserName, "wrongpassword", "question", "answer"));
        }

        [TestMethod]
        public void CreateUserWithDomainUser()
        {
            // Local time is used here, not UTC.
            DateTime utcoffset = DateTime.Now;
            // Truncating to midnight means the date assertions below depend on the day alone. For
            // example, a run at 14:30 passes 00:00 of that day for every date argument.
            DateTime now = utcoffset.Date;
            var membershipUser = new DomainUser(ProviderName, UserName, UserName, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, Comment, true, false, now, now, now, now, now, Password, PasswordAnswer);
            var createUser = Provider.CreateUser(membershipUser, out Status);
            var results =
               DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            Assert.IsNotNull(results);
            Assert.AreEqual(MembershipCreateStatus.Success, Status);
            Assert.AreEqual(membershipUser.Email, createUser.Email);
            Assert.AreEqual(UserName, createUser.UserName);
            var creationDate = membershipUser.CreationDate;
            // The right side is not truncated, so this passes only if the returned user keeps the
            // exact midnight value it was given.
            Assert.AreEqual(creationDate.Date, createUser.CreationDate);
            var lastLoginDate = membershipUser.LastLoginDate;
            // Both sides are reduced to the date, so only the day of the last login has to survive
            // the round trip.
            Assert.AreEqual(lastLoginDate.Date, createUser.LastLoginDate.Date);
            var lastLoginDate2 = membershipUser.LastActivityDate;
            Assert.AreEqual(lastLoginDate2.Date, createUser.LastActivityDate.Date);
            Assert.AreEqual(membershipUser.PasswordQuestion, createUser.PasswordQuestion);
            Assert.AreEqual(membershipUser.ProviderName, createUser.ProviderName);
            Assert.AreEqual(membershipUser.IsApproved, createUser.IsApproved);
            // A newly created user must not start locked out.
            Assert.IsFalse(createUser.IsLockedOut);
        }

        [TestMethod]
        public void CreateUser()
        {
            var createUser = Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
            var results =
               DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            Assert.IsNotNull(results);
            Assert.AreEqual(MembershipCreateStatus.Success, Status);
            Assert.AreEqual(SampleMembershipUser.Email, createUser.Email);
            Assert.AreEqual(UserName, createUser.UserName);
            // The provider stamps its own dates at creation, so they can only be equal to or later
            // than the sample user's dates.
            Assert.IsTrue(SampleMembershipUser.CreationDate <= createUser.CreationDate);
            Assert.IsTrue(SampleMembershipUser.LastLoginDate <= createUser.LastLoginDate);
            Assert.IsTrue(SampleMembershipUser.LastActivityDate <= createUser.LastActivityDate);
            Assert.AreEqual(SampleMembershipUser.PasswordQuestion, createUser.PasswordQuestion);
            Assert.AreEqual(SampleMembershipUser.ProviderName, createUser.ProviderName);
            Assert.AreEqual(SampleMembershipUser.IsApproved, createUser.IsApproved);
            Assert.IsFalse(createUser.IsLockedOut);
        }

        [TestMethod]
        public void CreateUserFailsForDuplicateUsername()
        {
            Provider.CreateUser(SampleMembershipUser.UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                                SampleMembershipUser.ProviderUserKey, out Status);
            // Same user name as the first call. The status, not an exception, reports the
            // duplicate.
            var createUser2 = Provider.CreateUser(SampleMembershipUser.UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
            Assert.AreEqual(MembershipCreateStatus.DuplicateUserName, Status);
            // Even on failure the provider returns a user object carrying the requested name and
            // email. A null return would throw here instead of failing cleanly.
            Assert.AreEqual(SampleMembershipUser.UserName, createUser2.UserName);
            Assert.AreEqual(SampleMembershipUser.Email, createUser2.Email);
        }

        [TestMethod]
        public void CreateUserFailsForBlankPassword()
        {
            // An empty password is reported through the status as InvalidPassword. As with the
            // duplicate case, a populated user object still comes back.
            var createUser2 = Provider.CreateUser(UserName, string.Empty, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
            Assert.AreEqual(MembershipCreateStatus.InvalidPassword, Status);
            Assert.AreEqual(UserName, createUser2.UserName);
            Assert.AreEqual(SampleMembershipUser.Email, createUser2.Email);
        }


        [TestMethod]
        public void DeleteUser()
        {
            Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                                SampleMembershipUser.ProviderUserKey, out Status);
            // The second argument is false, so related data is not asked to be deleted; the user
            // row itself must still be gone.
            bool status = Provider.DeleteUser(UserName, false);
            var results =
                DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName));
            Assert.IsTrue(status);
            // The query result is a list that is not reduced with First, so an empty result means
            // the row was removed.
            Assert.IsTrue(results.Count == 0);
        }

        [TestMethod]
        public void FindUsersByEmail()
        {
            const int pageIndex = 0;
            const int pageSize = 10;
            int totalRecords;
            const int expectedRecords = 1;
            // Only one user is created with this address, so one match is expected on the first
            // page.
            Provider.CreateUser(UserName, Password, Emailaddress, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
           var results = Provider.FindUsersByEmail(Emailaddress, pageIndex, pageSize, out totalRecords);
            Assert.AreEqual(expectedRecords, totalRecords);
            Assert.IsTrue(results.Count == 1);
        }

        [TestMethod]
        public void FindUsersByName()
        {
            // Each name built below is UserName followed by a digit, and this partial name must
            // match all ten of them.
            const string partialUserName = "Username";
            const int pageIndex = 0;
            const int pageSize = 10;
            int totalRecords;
            // Ten users with a page size of ten fill exactly one page, so the total and the page
            // count are both ten.
            const int expectedRecordsReturned = 10;
            const int numOfUsers = 10;
            for (var i = 0; i < numOfUsers; i++)
            {
                Provider.CreateUser(string.Format("{0}{1}", UserName, i), Password, Emailaddress, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
            }

            var results = Provider.FindUsersByName(partialUserName, pageIndex, pageSize, out totalRecords);
            // totalRecords counts every match, not just the rows on the returned page.
            Assert.AreEqual(expectedRecordsReturned, totalRecords);
            Assert.AreEqual(expectedRecordsReturned, results.Count);
        }


        [TestMethod]
        public void GetAllUsers()
        {
            // Page indexes start at zero.
            const int pageIndex = 0;
            const int pageSize = 10;
            int totalRecords;
            const int expectedRecordsReturned = 10;
            const int numOfUsers = 10;
            for (var i = 0; i < numOfUsers; i++)
            {
                Provider.CreateUser(string.Format("{0}{1}", UserName, i), Password, Emailaddress, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
            }

            var results = Provider.GetAllUsers(pageIndex, pageSize, out totalRecords);
            Assert.AreEqual(expectedRecordsReturned, totalRecords);
            Assert.AreEqual(expectedRecordsReturned, results.Count);
            // The third page of four holds the last two of the ten users.
            Assert.AreEqual(2, Provider.GetAllUsers(2, 4, out totalRecords).Count);
            // For example, with a page size of 4 and ten users, page 0 holds users 0–3, page 1
            // holds 4–7 and page 2 holds 8–9. The total stays 10 whichever page is requested.
            Assert.AreEqual(numOfUsers, totalRecords);
        }

        [TestMethod]
        public void GetNumberOfUsersOnline()
        {
            // No user has logged in since the database was cleaned, so nobody counts as online.
            int numOnline = 0;
            int results = Provider.GetNumberOfUsersOnline();
            Assert.AreEqual(numOnline, results);
        }

        [TestMethod]
        public void GetPassword()
        {
            Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                              SampleMembershipUser.ProviderUserKey, out Status);
            var expecteddomainuser =
                DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            // With the entry 0 settings, the returned password must match the stored column
            // exactly, whatever form the password is stored in.
            var actualPassword = Provider.GetPassword(UserName, PasswordAnswer);
            Assert.AreEqual(expecteddomainuser.Password, actualPassword);

            // The second entry of the test configuration leaves enablePasswordRetrieval unset.
            var settings = ReadMembershipConfig(1);
            // A separate instance is needed because Provider was already initialized with entry 0.
            var retrievalDisabled = new PortalMembershipProvider();
            retrievalDisabled.Initialize(settings.Name, settings.Parameters);
            try
            {
                // With retrieval not enabled, this call must throw ProviderException before any
                // password is returned.
                retrievalDisabled.GetPassword(UserName, PasswordAnswer);
            }
            catch (Exception e)
            {
                // If nothing is thrown, ThrownException stays unset and the type assertion below
                // fails, so an accidental success is still reported.
                ThrownException = e;
            }
            Assert.IsInstanceOfType(ThrownException, typeof(ProviderException));
        }


        [TestMethod]
        public void GetPasswordFailsForNonExitingUser()
        {
            Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                              SampleMembershipUser.ProviderUserKey, out Status);

            try
            {
                // The name with "3" appended was never created, so the lookup must throw
                // EntityNotFoundException rather than return null.
                Provider.GetPassword(string.Format("{0}3", UserName), PasswordAnswer);
            }
            catch (Exception e)
            {

                ThrownException = e;
            }
            Assert.IsInstanceOfType(ThrownException, typeof(EntityNotFoundException));
        }

        [TestMethod]
        public void GetUser()
        {
            const bool userIsOnline = true;
            // The cast relies on CreateUser returning a DomainUser, so the returned user's dates
            // can be compared with the stored ones.
            var domainuser = (DomainUser)Provider.CreateUser(SampleMembershipUser.UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                            SampleMembershipUser.ProviderUserKey, out Status);

            Provider.LoginUser(SampleMembershipUser.UserName, Password); // need this to update a user to online
            // Asking for an online user finds this user only because LoginUser ran just before.
            var actualDomainUser = (DomainUser)Provider.GetUser(SampleMembershipUser.UserName, userIsOnline);
            Assert.AreEqual(domainuser.UserName, actualDomainUser.UserName);
            var creationDate = domainuser.CreationDate;
            // Text forms are compared, and they show time only to the second, so precision lost in
            // the database round trip does not fail the check.
            Assert.AreEqual(creationDate.ToString(), actualDomainUser.CreationDate.ToString());
            // Strictly later: LoginUser must move the last login and last activity dates forward
            // from the values set at creation.
            Assert.IsTrue(domainuser.LastLoginDate < actualDomainUser.LastLoginDate);
            Assert.IsTrue(domainuser.LastActivityDate < actualDomainUser.LastActivityDate);
            Assert.AreEqual(domainuser.PasswordQuestion, actualDomainUser.PasswordQuestion);
            Assert.AreEqual(domainuser.ProviderName, actualDomainUser.ProviderName);
            // A user who is online is found without asking for online users too.
            Assert.AreEqual(domainuser.UserName, ((DomainUser)Provider.GetUser(SampleMembershipUser.UserName, false)).UserName);
        }

        [TestMethod]
        public void GetUserFailsForNonLoggedInUser()
        {
            // The status is local here because this test checks only the exception.
            MembershipCreateStatus status;
            Provider.CreateUser(SampleMembershipUser.UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                            SampleMembershipUser.ProviderUserKey, out status);

            try
            {
                // The user was never logged in, so asking for an online user must fail.
                Provider.GetUser(SampleMembershipUser.UserName, true);
            }
            catch (Exception e)
            {
                ThrownException = e;
            }
            Assert.IsInstanceOfType(ThrownException, typeof(EntityNotFoundException));
            // The exact message is checked, so rewording the provider's not-found message breaks
            // this test.
            Assert.AreEqual("Could not find DomainUser with supplied criteria", ThrownException.Message);
        }

        [TestMethod]
        public void GetUserPassesForNonLoggedInUserWithIsOnlineFalse()
        {
            MembershipCreateStatus status;
            var domainuser = (DomainUser)Provider.CreateUser(SampleMembershipUser.UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                           SampleMembershipUser.ProviderUserKey, out status);
            // Passing false finds the user without a prior login.
            var actualDomainUser = (DomainUser)Provider.GetUser(SampleMembershipUser.UserName, false);
            // The null check fails with a clear message instead of a NullReferenceException on the
            // first property.
            if (domainuser != null && actualDomainUser != null)
            {
                Assert.AreEqual(domainuser.UserName, actualDomainUser.UserName);
                var creationDate = domainuser.CreationDate;
                Assert.AreEqual(creationDate.ToString(), actualDomainUser.CreationDate.ToString());
                var lastLoginDate = domainuser.LastLoginDate;
                // No login happened and the lookup passed false, so the stored last login and
                // activity dates must match the creation values to the second.
                Assert.AreEqual(lastLoginDate.ToString(), actualDomainUser.LastLoginDate.ToString());
                var lastActivityDate = domainuser.LastActivityDate;
                Assert.AreEqual(lastActivityDate.ToString(), actualDomainUser.LastActivityDate.ToString());
                Assert.AreEqual(domainuser.PasswordQuestion, actualDomainUser.PasswordQuestion);
                Assert.AreEqual(domainuser.ProviderName, actualDomainUser.ProviderName);
            }
            else
            {
                Assert.Fail("User objects are not allowed to be null.");
            }
        }

        [TestMethod]
        public void GetUserNameByEmail()
        {
            Provider.CreateUser(UserName, Password, Emailaddress, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                             SampleMembershipUser.ProviderUserKey, out Status);
            // Email lookup returns the name of the single user stored with that address.
            string actualUserName = Provider.GetUserNameByEmail(Emailaddress);
            Assert.AreEqual(UserName, actualUserName);
        }

        [TestMethod]
        public void GetUserNameByEmailFailForInvalidEmailAddress()
        {
            Provider.CreateUser(UserName, Password, Emailaddress, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                             SampleMembershipUser.ProviderUserKey, out Status);
            try
            {
                // Appending text gives an address that was never stored; the provider must throw,
                // not return null or an empty name.
                Provider.GetUserNameByEmail(string.Format("{0}some test", Emailaddress));
            }
            catch (Exception e)
            {

                ThrownException = e;
            }
            Assert.IsInstanceOfType(ThrownException, typeof(EntityNotFoundException));

        }

        //Ensures that the settings defined in the config file
        //are read correctly and applied to the provider.
        [TestMethod]
        public void CanInitializeProviderFromConfig()
        {
            // ApplicationName, Name and ConnectionStringName were set on the base class by
            // ReadConfigFile; the other expected values come from the fields.
            Assert.AreEqual(ApplicationName, Provider.ApplicationName);
            Assert.AreEqual(_description, Provider.Description);
            Assert.AreEqual(_enablePasswordReset, Provider.EnablePasswordReset);
            Assert.AreEqual(_enablePasswordRetrieval, Provider.EnablePasswordRetrieval);
            Assert.AreEqual(_maxInvalidPasswordAttempts, Provider.MaxInvalidPasswordAttempts);
            Assert.AreEqual(_minRequiredNonAlphanumericCharacters, Provider.MinRequiredNonAlphanumericCharacters);
            Assert.AreEqual(_minRequiredPasswordLength, Provider.MinRequiredPasswordLength);
            Assert.AreEqual(Name, Provider.Name);
            Assert.AreEqual(_passwordAttemptWindow, Provider.PasswordAttemptWindow);
            // Checks that the provider parsed the format text the same way Enum.TryParse did,
            // including the Clear default when the value is missing.
            Assert.AreEqual(_passwordFormat, Provider.PasswordFormat);
            Assert.AreEqual(_passwordStrengthRegularExpression, Provider.PasswordStrengthRegularExpression);
            Assert.AreEqual(_requiresQuestionAndAnswer, Provider.RequiresQuestionAndAnswer);
            Assert.AreEqual(_requiresUniqueEmail, Provider.RequiresUniqueEmail);
            Assert.AreEqual(ConnectionStringName, Provider.ConnectionStringName);
           }

        [TestMethod]
        public void ResetPassword()
        {
            // Ten users are created so that the reset targets one row among several.
            for (var i = 0; i < 10; i++)
            {
                Provider.CreateUser(string.Format("{0}{1}", UserName, i), Password, Emailaddress, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
            }
            var username2 = string.Format("{0}{1}", UserName, 2);
            // Stored row of user 2 before the reset.
            var expecteddomainuser =
                DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", username2)).First();
            var actualPassword = Provider.ResetPassword(username2, PasswordAnswer);
            var results =
                DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", username2)).First();
            Assert.AreNotEqual(expecteddomainuser.Password, results.Password);
            // The password handed back must be exactly what is now stored for that user.
            Assert.AreEqual(actualPassword, results.Password);
            // Resetting another user must produce a different password, so generated passwords are
            // not a fixed value.
            Assert.AreNotEqual(actualPassword, Provider.ResetPassword(string.Format("{0}{1}", UserName, 3), PasswordAnswer));
        }


        [TestMethod]
        public void CanUnlockUser()
        {
            Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
            // SQL sets the lock directly, without the provider, so the test depends only on how
            // ValidateUser and UnlockUser read and clear the flag.
            DatabaseHelper.ExecuteSql(string.Format("Update DomainUsers SET IsLockedOut = 1  where Username =  '{0}'", UserName));
            // Snapshot taken while locked; it backs the IsLockedOut assertion at the end.
            var results =
              DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            // A locked-out user is refused even with the correct password.
            Assert.IsFalse(Provider.ValidateUser(UserName, Password));
            Assert.IsTrue(Provider.UnlockUser(UserName));
            // After unlocking, the same password must be accepted again.
            Assert.IsTrue(Provider.ValidateUser(UserName, Password));
            var results2 =
              DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            Assert.IsTrue(results.IsLockedOut);
            Assert.IsFalse(results2.IsLockedOut);
        }

        [TestMethod]
        public void UpdateUser()
        {
            var domainuser = (DomainUser)Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                               SampleMembershipUser.ProviderUserKey, out Status);
            // The returned object is changed in memory and written back by UpdateUser; the row
            // read afterwards proves both fields were persisted.
            domainuser.Comment = "Some new stuff";
            domainuser.PasswordQuestion = "new question";
            Provider.UpdateUser(domainuser);
            var results =
                 DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            Assert.AreEqual("Some new stuff", results.Comment);
            Assert.AreEqual("new question", results.PasswordQuestion);

        }

        [TestMethod]
        public void CanValidateExitingUser()
        {
            Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                              SampleMembershipUser.ProviderUserKey, out Status);
            Assert.IsTrue(Provider.ValidateUser(UserName, Password));
            // A user who is not approved is refused with the right password.
            Provider.CreateUser("Unapproved", Password, Emailaddress, PasswordQuestion, PasswordAnswer, false, ProviderUserKey, out Status);
            Assert.IsFalse(Provider.ValidateUser("Unapproved", Password));
        }

        [TestMethod]
        public void ValidateNonExitingUserFails()
        {
            var userName = string.Empty;
            var password = string.Empty;
            // Empty credentials must yield false rather than an exception.
            Assert.IsFalse(Provider.ValidateUser(userName, password));
        }

        [TestMethod]
        public void ValidateExitingUserWithIncorrectPasswordFails()
        {
            Provider.CreateUser(UserName, Password, SampleMembershipUser.Email, SampleMembershipUser.PasswordQuestion, PasswordAnswer, SampleMembershipUser.IsApproved,
                              SampleMembershipUser.ProviderUserKey, out Status);
            Assert.IsFalse(Provider.ValidateUser(UserName, "Some value"));
        }

        [TestMethod]
        public void ApplicationsAgreeAndLoginAdmitsOnlyUsersOfTheProvidersApplication()
        {
            // The user is created under Provider's ApplicationName, which is taken from
            // configuration entry 0.
            Provider.CreateUser(UserName, Password, Emailaddress, PasswordQuestion, PasswordAnswer, IsApproved, ProviderUserKey, out Status);
            Provider.CreateApplication("SecondApplication");
            // Adds the user to the second application as well.
            Provider.AddUsersToApplications(new[] { UserName }, new[] { "SecondApplication" });
            Assert.IsTrue(Provider.IsUserInApplication(UserName, ApplicationName));
            Assert.IsTrue(Provider.IsUserInApplication(UserName, "SecondApplication"));
            // An application that was never created gives false, not an exception.
            Assert.IsFalse(Provider.IsUserInApplication(UserName, "ThirdApplication"));
            // AreEquivalent ignores order, so only membership in exactly these two applications is
            // checked.
            CollectionAssert.AreEquivalent(new[] { ApplicationName, "SecondApplication" }, Provider.GetApplicationsForUser(UserName));

            // A user registered through a provider of another application has the right password
            // but is not a user of this provider's application.
            var otherProvider = new PortalMembershipProvider();
            // The overload with no index supplies the settings for the second provider.
            var settings = ReadMembershipConfig();
            otherProvider.Initialize(settings.Name, settings.Parameters);
            // Changing ApplicationName after Initialize makes the next CreateUser register the
            // user under OtherApplication.
            otherProvider.ApplicationName = "OtherApplication";
            otherProvider.CreateUser("Outsider", Password, Emailaddress, PasswordQuestion, PasswordAnswer, IsApproved, ProviderUserKey, out Status);
            Assert.AreEqual(MembershipCreateStatus.Success, Status);
            // The password is correct, but the user does not belong to Provider's application, so
            // the login must fail.
            Assert.IsFalse(Provider.LoginUser("Outsider", Password));
            // The same call admits a user of Provider's own application.
            Assert.IsTrue(Provider.LoginUser(UserName, Password));
        }

        [TestMethod]
        public void HashedPasswordsAreStoredAsSha1AndCheckedWithTheClearPassword()
        {
            // Entry 1 configures the hashed format used by this test.
            var settings = ReadMembershipConfig(1);
            var hashedProvider = new PortalMembershipProvider();
            hashedProvider.Initialize(settings.Name, settings.Parameters);
            hashedProvider.CreateUser(UserName, Password, Emailaddress, PasswordQuestion, PasswordAnswer, IsApproved, ProviderUserKey, out Status);
            var stored = DatabaseHelper.RetrieveEntitiesFromDatabase<DomainUser>(string.Format("Select * from DomainUsers where Username =  '{0}'", UserName)).First();
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // The expected value is the SHA-1 of the password's UTF-8 bytes, with no salt
                // added.
                var hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Password));
                // BitConverter gives uppercase hex pairs joined by hyphens; removing the hyphens
                // yields the 40-character stored form. For example, the bytes 0x0A and 0xFF become
                // "0A-FF" and then "0AFF".
                Assert.AreEqual(BitConverter.ToString(hash).Replace("-", ""), stored.Password);
            }
            // Validation hashes the clear password it is given and compares the result with the
            // stored hash.
            Assert.IsTrue(hashedProvider.ValidateUser(UserName, Password));
            Assert.IsTrue(hashedProvider.ChangePassword(UserName, Password, "newpassword"));
            // After the change, the old clear password no longer matches the stored hash and only
            // the new one does.
            Assert.IsFalse(hashedProvider.ValidateUser(UserName, Password));
            Assert.IsTrue(hashedProvider.ValidateUser(UserName, "newpassword"));
        }
    }
}
