/*
 * Groups a settable forms-authentication gatekeeper with read-only membership, role and profile
 * providers in one access point.
 */
namespace AspAuthentication.Interfaces
{
    public interface ISecurityCop
    {
        IUserFormsAuthentication FormsGateKeeper { get; set; }

        IPortalMembershipProvider PortalMembershipProvider { get; }

        IPortalRoleProvider PortalRoleProvider { get; }

        IPortalProfileProvider PortalProfileProvider { get; }

    }
}
