/*
 * Implements an ASP.NET membership provider whose users are kept in a store reached through a
 * lazily built unit of work. Initialize reads the provider settings from configuration and has to
 * run first, because the connection string name, password format and application flags it sets
 * drive the later calls. Passwords pass through HandlePasswordHash before they are stored or
 * compared, so a stored value and a submitted one match only while the format stays the same. When
 * MultipleApplication is on, one user row is shared across applications and linked to each through
 * a stored procedure. LoginUser admits only users linked to ApplicationName.
 */
namespace AspAuthentication.Providers 
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Web;
    using System.Web.Security;
    using System.Collections.Specialized;
    using System.Configuration.Provider;
    using System.ComponentModel.DataAnnotations;
    using Persistence;
    using Core;
    using System.Linq.Expressions;
    using System.Web.Configuration;

    /// <summary>
    /// The settings fields below are filled by Initialize and exposed through the read-only
    /// overrides in the properties region.
    /// </summary>
    public class PortalMembershipProvider : MembershipProvider, Interfaces.IPortalMembershipProvider
    {
        // global fields
        private bool _requiresQuestionAndAnswer;
        private int _minRequiredPasswordLength;
        private bool _enablePasswordRetrieval;
        private bool _enablePasswordReset;
        private int _maxInvalidPasswordAttempts;
        private int _passwordAttemptWindow;
        private bool _requiresUniqueEmail;
        private MembershipPasswordFormat _passwordFormat;
        private int _minRequiredNonAlphanumericCharacters;
        private string _passwordStrengthRegularExpression;
        private string _description;
        private string _name;
        /// <summary>
        /// Stays null until UnitOfWork is first read, then is reused for the provider's lifetime.
        /// </summary>
        private IUnitOfWork _unitOfWork;

        // Lazy initialization of our Unit Of Work
        public IUnitOfWork UnitOfWork
        {
            get
            {
                // The first read builds it from ConnectionStringName and CreateDatabaseObjects, so
                // both must be set by Initialize beforehand; later changes to either do not reach
                // a unit of work that already exists.
                if (_unitOfWork == null)
                {
                    _unitOfWork = new UnitOfWork(ConnectionStringName, CreateDatabaseObjects);
                }
                return _unitOfWork;
            }
        }

        #region extended methods

        /// <summary>
        /// Passed to the unit of work constructor on first use; read from configuration with a
        /// default of false.
        /// </summary>
        public bool CreateDatabaseObjects { get; set; }
        /// <summary>
        /// When true, CreateUser links users to ApplicationName through the application tables
        /// instead of only inserting them; defaults to false.
        /// </summary>
        public bool MultipleApplication { get; set; }

        public string[] GetApplicationsForUser(string username)
        {
            // Finds the user by exact name and projects the names of its linked applications; what
            // happens for a name with no user depends on RetrieveDomainObject.
            var appNames = UnitOfWork.RetrieveDomainObject<DomainUser>(u => u.UserName == username).Applications.Select(a => a.ApplicationName);

            return appNames.ToArray();
        }

        public void AddUsersToApplications(string[] usernames, string[] applicationNames)
        {
            // Builds one batch with one procedure call per user and application pair, e.g. two
            // users and three applications give six EXECUTE statements sent in a single ExecuteSql
            // call.
            var stringUsers = new StringBuilder();

            foreach (var userName in usernames)
                foreach (var appName in applicationNames)
                    stringUsers.AppendFormat("EXECUTE [dbo].[InsertApplicationDomainUsers] @applicationName='{0}',@userName='{1}';", EscapeSqlLiteral(appName), EscapeSqlLiteral(userName));

            // Empty input arrays produce no statements, and then no SQL is sent.
            if (stringUsers.Length > 0)
                UnitOfWork.ExecuteSql(stringUsers.ToString());
        }

        public void CreateApplication(string applicationName)
        {
            // Creates the row directly, whereas CreateUser searches first and creates an
            // application only when none has the name.
            UnitOfWork.Create(new Application { ApplicationName = applicationName });
        }

        public bool IsUserInApplication(string username, string appName)
        {
            // True when any application linked to the user has this exact name; string.Equals is
            // case-sensitive, so "App" and "app" differ.
            return UnitOfWork.RetrieveDomainObject<DomainUser>(u => u.UserName == username)
                .Applications.Where(ur => ur.ApplicationName.Equals(appName)).Count() > 0;
        }

        /// <summary>
        /// Reports the outcome through status instead of throwing: it validates the user, processes
        /// the password for PasswordFormat, then creates or links the user. The caller's plain
        /// password is put back on the returned object on both return paths, including after an
        /// exception.
        /// </summary>
        public MembershipUser CreateUser(DomainUser user, out MembershipCreateStatus status)
        {
            // Replaces any creation date the caller set with the current local time.
            var creationDate = DateTime.Now;

            // Keeps the plain password so it can be restored after hashing.
            var passwordTmp = user.Password;

            user.CreationDate = creationDate;

            try
            {
                // perform any additional validation not provided by MVC/DataAnnotations
                PerformDomainValidation(user);

                // process password -> plain | hash
                user.Password = HandlePasswordHash(user.Password);

                // handle single/multiple applications
                if (MultipleApplication)
                {
                    // check if we need to add the application to the table first
                    var applications = UnitOfWork.Search<Application>(a => a.ApplicationName == ApplicationName);
                    // The application row is created the first time a user is added to that name.
                    if (applications.Count == 0)
                    {
                        var application = new Application { ApplicationName = ApplicationName };

                        UnitOfWork.Create(application);
                    }

                    // need to check if user exists first, if so, we need to have a separate
                    // call for associating
                    var domainUsers = UnitOfWork.Search<DomainUser>(u => u.UserName == user.UserName);
                    // An existing user with this name is not inserted again, and the fields of the
                    // passed object, hashed password included, are not saved; only the application
                    // link is added.
                    if (domainUsers.Count == 0)
                    {
                        user = UnitOfWork.Create(user);
                    }

                    // associate application and user; a user already in this application is a duplicate
                    if (IsUserInApplication(user.UserName, ApplicationName))
                    {
                        // This early return skips the restore further down, so the plain password
                        // is put back here.
                        user.Password = passwordTmp;
                        status = MembershipCreateStatus.DuplicateUserName;
                        return user;
                    }
                    // Runs after the user row exists, whether it was just created or found by the
                    // search above.
                    AddUsersToApplications(new string[] { user.UserName }, new string[] { ApplicationName });

                }
                else
                {
                    // In single-application mode an insert failure is turned into a status by
                    // HandleUserCreationExceptions in the catch below.
                    user = UnitOfWork.Create(user);
                }

                status = MembershipCreateStatus.Success;
            }
            catch (Exception exception)
            {
                // Any exception, whether from validation, hashing or the store, becomes a status,
                // and the user object is still returned.
                status = HandleUserCreationExceptions(exception);
            }

            user.Password = passwordTmp;

            return user;
        }

        #endregion extended methods

        #region utility methods
        public MembershipUser CreateUser(string username, string password, string email, out MembershipCreateStatus status)
        {
            // Convenience overload that passes an empty question and answer, marks the user
            // approved and uses the provider's Name as the provider user key.
            return CreateUser(username, password, email, "", "", true, Name, out status);
        }

        public string HandlePasswordHash(string password)
        {
            // Only Hashed changes the value; Clear and Encrypted return the input unchanged.
            var processedPassword = password;

            switch (PasswordFormat)
            {
                case MembershipPasswordFormat.Hashed:
                    // The SHA1 digest from FormsAuthentication is the same for the same input, so
                    // the search methods can compare hashes by plain equality.
                    processedPassword = FormsAuthentication.HashPasswordForStoringInConfigFile(password, FormsAuthPasswordFormat.SHA1.ToString());
                    break;
            }

            return processedPassword;
        }

        #endregion utility methods

        #region MembershipProvider implementation

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            // All five date arguments get this one timestamp; CreateUser(DomainUser) then sets
            // CreationDate again.
            var creationDate = DateTime.Now;

            var user = new DomainUser(
                 Name,
                 username,
                 providerUserKey,
                 email,
                 passwordQuestion,
                 "",
                 isApproved,
                 false,
                 creationDate,
                 creationDate,
                 creationDate,
                 creationDate,
                 creationDate,
                 password,
                 passwordAnswer);

            return CreateUser(user, out status);
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            // The supplied password is processed the same way as when it was stored, then matched
            // together with the name; with no match it returns false and changes nothing.
            var processedPassword = HandlePasswordHash(password);
            var user = UnitOfWork.Search<DomainUser>(u => u.UserName == username && u.Password == processedPassword).FirstOrDefault();
            if (user == null) return false;

            // The new answer is stored as given, without HandlePasswordHash, which is why
            // GetPassword and ResetPassword can compare it directly.
            user.PasswordQuestion = newPasswordQuestion;
            user.PasswordAnswer = newPasswordAnswer;

            UnitOfWork.Update(user);
            return true;
        }

        public override string GetPassword(string username, string answer)
        {
            // The lookup needs both the user name and an exact match on the stored answer.
            if (!EnablePasswordRetrieval) throw new ProviderException("Password retrieval is not enabled.");
            return UnitOfWork.RetrieveDomainObject<DomainUser>(u => u.UserName == username && u.PasswordAnswer == answer).Password;
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            // The old password must match its stored form, and the new one is processed before it
            // is saved.
            var processedPassword = HandlePasswordHash(oldPassword);
            var user = UnitOfWork.Search<DomainUser>(u => u.UserName == username && u.Password == processedPassword).FirstOrDefault();
            if (user == null) return false;

            // process the new password
            user.Password = HandlePasswordHash(newPassword);

            UnitOfWork.Update(user);

            return true;
        }

        public override string ResetPassword(string username, string answer)
        {
            // Both the name and the answer must equal the stored values exactly.
            var user = UnitOfWork.RetrieveDomainObject<DomainUser>(u => u.UserName == username && u.PasswordAnswer == answer);

            // reset to a new random password
            var password = Membership.GeneratePassword(14, MinRequiredNonAlphanumericCharacters);

            // The generated password has 14 characters, with at least
            // MinRequiredNonAlphanumericCharacters non-alphanumeric ones. Only its processed form
            // is saved, and the plain text is returned to the caller.
            user.Password = HandlePasswordHash(password);

            UnitOfWork.Update(user);

            return password;
        }

        public override void UpdateUser(MembershipUser user)
        {
            // The cast requires a DomainUser; any other MembershipUser throws
            // InvalidCastException.
            UnitOfWork.Update((DomainUser)user);
        }

        public override bool ValidateUser(string username, string password)
        {
            // hash it if required
            var processedPassword = HandlePasswordHash(password);

            // Matches only approved users that are not locked out; unlike LoginUser, it ignores
            // application links and updates nothing.
            var users = UnitOfWork.Search<DomainUser>(u => u.UserName == username && u.Password == processedPassword && u.IsApproved && !u.IsLockedOut);

            return users.Count > 0;
        }

        public bool LoginUser(string username, string password)
        {
            var success = false;

            var processedPassword = HandlePasswordHash(password);
            var users = UnitOfWork.Search<DomainUser>(u => u.UserName == username && u.Password == processedPassword && u.IsApproved && !u.IsLockedOut);

            if (users.Count > 0)
            {
                var user = users.First();

                // Valid credentials are not enough: a user linked only to application A fails here
                // when ApplicationName is B.
                if (user.Applications.Any(a => a.ApplicationName == ApplicationName))
                {
                    // The online flag and the timestamps are written only after both checks pass.
                    user.IsOnline = true;
                    user.LastLoginDate = DateTime.Now;
                    user.LastActivityDate = DateTime.Now;

                    UnitOfWork.Update(user);
                    success = true;
                }
                else
                {
                    success = false;
                }

            }

            return success;
        }

        public void LogoutUser()
        {
            // Asks the default configured Membership provider for the current user; a result that
            // is not a DomainUser is ignored.
            var user = Membership.GetUser() as DomainUser;

            if (user == null) return;

            user.IsOnline = false;

            UnitOfWork.Update(user);
        }

        public override bool UnlockUser(string userName)
        {
            var user = UnitOfWork.RetrieveDomainObject<DomainUser>(u => u.UserName == userName);

            // Clears only the lock flag, and true is returned once the update is issued.
            user.IsLockedOut = false;

            UnitOfWork.Update(user);
            return true;
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            // The key's string form is used as a user name.
            return GetUser(providerUserKey.ToString(), userIsOnline);
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            // When userIsOnline is true only users flagged as online match; when false any user
            // with the name matches. Nothing is updated here.
            return UnitOfWork.RetrieveDomainObject<DomainUser>(u => u.UserName == username && (!userIsOnline || u.IsOnline));
        }

        public override string GetUserNameByEmail(string email)
        {
            return UnitOfWork.RetrieveDomainObject<DomainUser>(u => u.Email == email).UserName;
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            // Deletion is handed to DeleteDomainUser whatever deleteAllRelatedData says, and true
            // is returned once it completes.
            UnitOfWork.DeleteDomainUser(username);

            return true;
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            // A null filter fetches every user, and paging happens in memory: pageIndex 2 with
            // pageSize 10 skips 20 and takes up to 10, while totalRecords counts the whole result.
            var users = UnitOfWork.Search<DomainUser>(null);
            var userCollection = new MembershipUserCollection();

            foreach (var user in users.Skip(pageIndex * pageSize).Take(pageSize))
                userCollection.Add(user.ToMembershipUser);

            totalRecords = users.Count;

            return userCollection;
        }

        public override int GetNumberOfUsersOnline()
        {
            return UnitOfWork.Search<DomainUser>(u => u.IsOnline).Count;
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            // Substring match, so "an" matches both "dan" and "anna"; paging and totalRecords work
            // as in GetAllUsers.
            var users = UnitOfWork.Search<DomainUser>(u => u.UserName.Contains(usernameToMatch));
            var userCollection = new MembershipUserCollection();

            foreach (var user in users.Skip(pageIndex * pageSize).Take(pageSize))
                userCollection.Add(user.ToMembershipUser);

            totalRecords = users.Count;

            return userCollection;
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            // Substring match on email, with the same in-memory paging as GetAllUsers.
            var users = UnitOfWork.Search<DomainUser>(u => u.Email.Contains(emailToMatch));
            var userCollection = new MembershipUserCollection();

            foreach (var user in users.Skip(pageIndex * pageSize).Take(pageSize))
                userCollection.Add(user.ToMembershipUser);

            totalRecords = users.Count;

            return userCollection;
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            // The base call runs first and handles the name and config arguments before the
            // settings below are read.
            base.Initialize(name, config);

            // global options
            _requiresQuestionAndAnswer = Convert.ToBoolean(ConfigHelper.SafeConfigRead("requiresQuestionAndAnswer", config));
            // A missing integer setting takes the third argument as its default, e.g.
            // minRequiredPasswordLength falls back to 6.
            _minRequiredPasswordLength = ConfigHelper.SafeConfigIntRead("minRequiredPasswordLength", config, 6);
            _enablePasswordRetrieval = Convert.ToBoolean(ConfigHelper.SafeConfigRead("enablePasswordRetrieval", config));
            _description = ConfigHelper.SafeConfigRead("description", config);
            _enablePasswordReset = Convert.ToBoolean(ConfigHelper.SafeConfigRead("enablePasswordReset", config));
            _maxInvalidPasswordAttempts = ConfigHelper.SafeConfigIntRead("maxInvalidPasswordAttempts", config, 5);
            _passwordAttemptWindow = ConfigHelper.SafeConfigIntRead("passwordAttemptWindow", config, 0);
            _requiresUniqueEmail = Convert.ToBoolean(ConfigHelper.SafeConfigRead("requiresUniqueEmail", config));

            var passwordFormatTmp = ConfigHelper.SafeConfigRead("passwordFormat", config, "Clear");

            // Parsing ignores case, so "hashed" and "HASHED" both select Hashed; unrecognised text
            // falls back to Clear.
            if (!Enum.TryParse(passwordFormatTmp, true, out _passwordFormat))
            {
                _passwordFormat = MembershipPasswordFormat.Clear;
            }

            _minRequiredNonAlphanumericCharacters = ConfigHelper.SafeConfigIntRead("minRequiredNonAlphanumericCharacters", config, 0);
            _passwordStrengthRegularExpression = ConfigHelper.SafeConfigRead("passwordStrengthRegularExpression", config);
            // Read without a default; CreateUser and LoginUser use it to scope application checks.
            ApplicationName = ConfigHelper.SafeConfigRead("applicationName", config);

            _name = name;

            // handle additional options
            ConnectionStringName = ConfigHelper.SafeConfigRead("connectionStringName", config);
            // These must be set before UnitOfWork is first read, because the lazily built unit of
            // work takes them when it is constructed.
            CreateDatabaseObjects = ConfigHelper.SafeConfigBooleanRead("createDatabaseObjects", config, false);
            MultipleApplication = ConfigHelper.SafeConfigBooleanRead("multipleApplication", config, false);
        }

        #endregion MembershipProvider implementation

        #region properties

        public override bool EnablePasswordRetrieval
        {
            get { return _enablePasswordRetrieval; }
        }

        public override bool EnablePasswordReset
        {
            get { return _enablePasswordReset; }
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { return _requiresQuestionAndAnswer; }
        }

        /// <summary>
        /// Unlike the other settings it is writable, so callers can change the application scope
        /// after Initialize.
        /// </summary>
        public override string ApplicationName { get; set; }

        public override int MaxInvalidPasswordAttempts
        {
            get { return _maxInvalidPasswordAttempts; }
        }

        public override int PasswordAttemptWindow
        {
            get { return _passwordAttemptWindow; }
        }

        public override bool RequiresUniqueEmail
        {
            get { return _requiresUniqueEmail; }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { return _passwordFormat; }
        }

        public override int MinRequiredPasswordLength
        {
            get { return _minRequiredPasswordLength; }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { return _minRequiredNonAlphanumericCharacters; }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { return _passwordStrengthRegularExpression; }
        }

        public override string Description
        {
            get { return _description; }
        }

        public override string Name
        {
            get { return _name; }
        }

        public string ConnectionStringName { get; set; }
        #endregion properties

        #region private methods

        private static string EscapeSqlLiteral(string value)
        {
            // Null passes through unchanged; otherwise each single quote is doubled, e.g. a'b
            // becomes a''b.
            return value == null ? null : value.Replace("'", "''");
        }

        private static MembershipCreateStatus HandleUserCreationExceptions(Exception exception)
        {
            // Stays ProviderError when none of the checks below match.
            var status = MembershipCreateStatus.ProviderError;

            if (exception is ValidationException)
            {
                var ve = exception as ValidationException;

                // Matches the message text of DataAnnotations' required-field errors, so changing
                // those messages changes the status returned.
                if (ve.Message.Contains("The Password field is required."))
                {
                    status = MembershipCreateStatus.InvalidPassword;
                }
                else if (ve.Message.Contains("The Email field is required."))
                {
                    status = MembershipCreateStatus.InvalidEmail;
                }
            }

            // a violation of primary key constraint means the user name already exists
            if ((exception.InnerException != null && exception.InnerException.Message.Contains("Violation of PRIMARY KEY constraint"))
                || (exception.InnerException != null && exception.InnerException.InnerException != null && exception.InnerException.InnerException.Message.Contains("Violation of PRIMARY KEY constraint")))
            {
                // Looks at the inner exception and at the level below it for the primary key
                // message, and overrides any status set by the validation checks above.
                status = MembershipCreateStatus.DuplicateUserName;
            }

            return status;
        }

        private static void PerformDomainValidation(DomainUser membershipUser)
        {
            // Passing true checks every validation attribute, not only Required ones, and throws
            // ValidationException on the first failure; CreateUser turns that into a status.
            var validationContext = new ValidationContext(membershipUser, null, null);
            Validator.ValidateObject(membershipUser, validationContext, true);
        }

        #endregion

    }
}
