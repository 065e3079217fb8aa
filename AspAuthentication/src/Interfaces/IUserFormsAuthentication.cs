/*
 * Defines login by credentials or by LoginContainer, plus logout, with injectable cookie and
 * membership providers that are used during login.
 */
using AspAuthentication.Core;

namespace AspAuthentication.Interfaces
{
    public interface IUserFormsAuthentication
    {
        IFormsAuthenticationProvider FormsAuthenticationProvider { get; set; }
        IPortalMembershipProvider MembershipProvider { get; set; }

        void Login(string userName, string password, bool createPersistentCookie);
        void Login(LoginContainer loginContainer);
        void Logout();
    }
}
