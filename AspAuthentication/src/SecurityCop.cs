/*
 * Gives access to the membership, role and profile providers the application is configured with.
 * Each is cast to its type in the Providers namespace and cached on first read. A forms
 * authentication helper is created in the constructor.
 */
using System.Web.Security;
using AspAuthentication.Interfaces;
using AspAuthentication.Providers;

namespace AspAuthentication
{
	public class SecurityCop: ISecurityCop
	{
		private IPortalMembershipProvider _memebershipProvider;
		private IPortalProfileProvider _profileProvider;
		private IPortalRoleProvider _roleProvider;

		public IUserFormsAuthentication FormsGateKeeper { get; set; }

		public IPortalMembershipProvider PortalMembershipProvider
		{
			get
			{
				// If the configured provider is of another type, this cast fails with
				// InvalidCastException on first read, not at construction.
				return _memebershipProvider ?? (_memebershipProvider = (Providers.PortalMembershipProvider)System.Web.Security.Membership.Provider);
			}
		}

		public IPortalRoleProvider PortalRoleProvider
		{
			get
			{
				return _roleProvider ?? (_roleProvider = (Providers.PortalRoleProvider)Roles.Provider);
			}
		}

		public IPortalProfileProvider PortalProfileProvider
		{
			get
			{
				return _profileProvider ?? (_profileProvider = (Providers.PortalProfileProvider)System.Web.Profile.ProfileManager.Provider);
			}
		}

		public SecurityCop()
		{
			FormsGateKeeper = new UserFormsAuthentication();
		}

	}
}
