/*
 * Checks credentials against the membership provider and, on success, issues a
 * forms-authentication cookie through the forms provider. Each provider is created on first use
 * unless a caller injects one through its setter. Failed credentials throw
 * AspAuthenticationException instead of returning a flag. Logout signs out of forms authentication
 * even if the membership logout fails.
 */
using System;
using AspAuthentication.Interfaces;
using AspAuthentication.Providers;
using AspAuthentication.Core;
using AspAuthentication.Exceptions;

namespace AspAuthentication
{
    public class UserFormsAuthentication : IUserFormsAuthentication
    {
        private IPortalMembershipProvider _membershipProvider;
        private IFormsAuthenticationProvider _formsAuthenticationProvider;

        public IFormsAuthenticationProvider FormsAuthenticationProvider
        {
            // Falls back to a new FormsAuthenticationProvider and caches it, so later calls reuse
            // the same instance.
            get { return _formsAuthenticationProvider ?? (_formsAuthenticationProvider = new FormsAuthenticationProvider()); }
            set { _formsAuthenticationProvider = value; }
        }
        public IPortalMembershipProvider MembershipProvider
        {
            // The configured Membership.Provider is cast to PortalMembershipProvider, so any other
            // provider type makes this getter throw InvalidCastException.
            get { return _membershipProvider ?? (_membershipProvider = (PortalMembershipProvider)System.Web.Security.Membership.Provider); }
            set { _membershipProvider = value; }
        }

        public void Login(string userName, string password, bool createPersistentCookie)
        {
            if (MembershipProvider.LoginUser(userName, password))
            {
                FormsAuthenticationProvider.SetAuthCookie(userName, createPersistentCookie);
            }
            else
            {
                throw new AspAuthenticationException("Could not authenticate the user with the supplied credentials!");
            }
        }
        /// <summary>
        /// Follows the same flow as the overload above, taking the persistent-cookie choice from
        /// RememberMe.
        /// </summary>
        public void Login(LoginContainer loginContainer)
        {
            if (MembershipProvider.LoginUser(loginContainer.Username, loginContainer.Password))
            {
                FormsAuthenticationProvider.SetAuthCookie(loginContainer.Username, loginContainer.RememberMe);
            }
            else
            {
                throw new AspAuthenticationException("Could not authenticate the user with the supplied credentials!");
            }
        }

        /// <summary>
        /// Logs the user out.
        /// </summary>
        public void Logout()
        {
            try
            {
                // Any exception from the membership logout is swallowed so that SignOut below
                // still runs.
                MembershipProvider.LogoutUser();
            }
            catch(Exception){}
            FormsAuthenticationProvider.SignOut();
        }
    }
}
