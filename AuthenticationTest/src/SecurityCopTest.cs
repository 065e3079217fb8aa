/*
 * Integration test built on TestBase. It checks that a SecurityCop exposes the very provider
 * objects configured for Membership, Roles and ProfileManager. It also checks that a forms login
 * with a wrong password surfaces as AspAuthenticationException and leaves no user counted as
 * online.
 */
using System.Web.Profile;
using System.Web.Security;
using AspAuthentication;
using AspAuthentication.Exceptions;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace AuthenticationTest
{
    [TestClass]
    public class SecurityCopTest : TestBase
    {
        [TestMethod]
        public void SecurityCopHandsOutTheConfiguredProvidersAndSignsInThroughThem()
        {
            var securityCop = new SecurityCop();
            // AreSame compares references, so each property must return the configured provider
            // object itself, not a wrapper or copy.
            Assert.AreSame<object>(Membership.Provider, securityCop.PortalMembershipProvider);
            Assert.AreSame<object>(Roles.Provider, securityCop.PortalRoleProvider);
            Assert.AreSame<object>(ProfileManager.Provider, securityCop.PortalProfileProvider);

            CleanDatabase();
            Membership.Provider.CreateUser(UserName, Password, Emailaddress, PasswordQuestion, PasswordAnswer, IsApproved, ProviderUserKey, out Status);
            Assert.ThrowsException<AspAuthenticationException>(() => securityCop.FormsGateKeeper.Login(UserName, "wrong password", false));
            // The failed login must not have marked the freshly created user as online.
            Assert.AreEqual(0, Membership.Provider.GetNumberOfUsersOnline());
        }
    }
}
