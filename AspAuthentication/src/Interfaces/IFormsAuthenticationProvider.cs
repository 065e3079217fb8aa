/*
 * Abstracts sign-out, auth-cookie issuing and password hashing so the implementation can be
 * swapped or injected.
 */
using System.Web.Configuration;

namespace AspAuthentication.Interfaces
{
    public interface IFormsAuthenticationProvider
    {
        void SignOut();
        void SetAuthCookie(string userName, bool createPersistentCookie);
        string HashPasswordForStoringInConfigFile(string password, string formsAuthPasswordFormat);
    }
}
