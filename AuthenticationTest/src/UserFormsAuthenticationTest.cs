/*
 * Unit tests for UserFormsAuthentication that replace its forms authentication and membership
 * collaborators with Rhino Mocks strict mocks. Each test records the calls it expects, switches to
 * replay, runs Logout or Login, then verifies that every recorded call happened; because the mocks
 * are strict, any unrecorded call also fails the test. Together they pin down that a successful
 * LoginUser leads to SetAuthCookie, a rejected one to an AspAuthenticationException, and that
 * Logout calls SignOut and LogoutUser even when the latter throws.
 */
using AspAuthentication;
using AspAuthentication.Core;
using AspAuthentication.Exceptions;
using AspAuthentication.Interfaces;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Rhino.Mocks;
using Rhino.Mocks.Constraints;

namespace AuthenticationTest
{
    [TestClass]
    public class UserFormsAuthenticationTest
    {
        private UserFormsAuthentication _formsAuthentication;
        private IFormsAuthenticationProvider _provider;
        private IPortalMembershipProvider _membershipProvider;
        private MockRepository _repository;

        /// <summary>
        /// Runs before each test, so every test gets a fresh repository, fresh mocks and a new
        /// object under test.
        /// </summary>
        [TestInitialize]
        public void Setup()
        {
            _repository = new MockRepository();
            _provider = _repository.StrictMock<IFormsAuthenticationProvider>();
            _membershipProvider = _repository.StrictMock<IPortalMembershipProvider>();
            _formsAuthentication = new UserFormsAuthentication
                                       {
                                           FormsAuthenticationProvider = _provider,
                                           MembershipProvider =_membershipProvider
                                       };
        }

        [TestMethod]
        public void Logout()
        {
            // Calls made before ReplayAll are recorded as expectations, not executed.
            _provider.SignOut();
            _membershipProvider.LogoutUser();
            _repository.ReplayAll();
            _formsAuthentication.Logout();
            _repository.VerifyAll();
        }

        [TestMethod]
        public void LogoutMembershipProviderThrowsError()
        {
            _provider.SignOut();
            _membershipProvider.LogoutUser();
            // Makes the recorded LogoutUser throw during replay; the test has no
            // expected-exception attribute, so it passes only if Logout lets no exception escape
            // and SignOut was still called.
            LastCall.Throw(new System.Exception());
            _repository.ReplayAll();
            _formsAuthentication.Logout();
            _repository.VerifyAll();
        }

        [TestMethod]
        public void Login()
        {
            // Accepts any two string arguments and answers true, standing in for valid
            // credentials; SetAuthCookie must then be called with the same user name and a
            // persistence flag of false.
            Expect.Call(
                _membershipProvider.LoginUser(null, null)).IgnoreArguments().Constraints(
                    Is.TypeOf<string>(), Is.TypeOf<string>()).Return(true);
            _provider.SetAuthCookie("Sampleusername", false);
            _repository.ReplayAll();
            _formsAuthentication.Login("Sampleusername", "password", false);
            _repository.VerifyAll();
        }

        [TestMethod]
        public void LoginMembershipProverThrowsException()
        {
            System.Exception exception = null;
            // LoginUser answers false and no SetAuthCookie is recorded, so the strict mock also
            // fails the test if Login sets a cookie after rejected credentials.
            Expect.Call(
                _membershipProvider.LoginUser(null, null)).IgnoreArguments().Constraints(
                    Is.TypeOf<string>(), Is.TypeOf<string>()).Return(false);
            _repository.ReplayAll();
            try
            {
                _formsAuthentication.Login("Sampleusername", "password", false);
            }
            catch (System.Exception ex)
            {
                exception = ex;
            }
            _repository.VerifyAll();
            // Fails when nothing was thrown or the exception has another type; the check below
            // then pins the exact message text.
            Assert.IsInstanceOfType(exception, typeof(AspAuthenticationException));
            if (exception != null)
            {
                Assert.IsTrue(exception.Message.Equals("Could not authenticate the user with the supplied credentials!"));
            } else
            {
                Assert.Fail();
            }
        }

        [TestMethod]
        public void LoginWithLoginContainerModel()
        {
            var loginContainer = new LoginContainer
                                     {
                                         Username = "Sampleusername",
                                         Password = "password",
                                         RememberMe = false
                                     };
            Expect.Call(
                _membershipProvider.LoginUser(null, null)).IgnoreArguments().Constraints(
                    Is.TypeOf<string>(), Is.TypeOf<string>()).Return(true);
            // The LoginContainer overload must pass its Username and RememberMe through to
            // SetAuthCookie just as the three-argument Login does.
            _provider.SetAuthCookie(loginContainer.Username, false);
            _repository.ReplayAll();
            _formsAuthentication.Login(loginContainer);
            _repository.VerifyAll();
        }
    }
}
