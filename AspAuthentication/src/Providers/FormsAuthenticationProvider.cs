/*
 * Passes each call straight to the static FormsAuthentication API, so code that signs users in and
 * out or hashes passwords can depend on an interface instead.
 */
using System.Web.Security;
using AspAuthentication.Interfaces;

namespace AspAuthentication.Providers
{
	public class FormsAuthenticationProvider : IFormsAuthenticationProvider
	{
		public void SignOut()
		{
			FormsAuthentication.SignOut();
		}

		public void SetAuthCookie(string userName, bool createPersistentCookie)
		{
			FormsAuthentication.SetAuthCookie(userName, createPersistentCookie);
		}

		public string HashPasswordForStoringInConfigFile(string password, string formsAuthPasswordFormat)
		{
			return FormsAuthentication.HashPasswordForStoringInConfigFile(password, formsAuthPasswordFormat);
		}
	}
}
