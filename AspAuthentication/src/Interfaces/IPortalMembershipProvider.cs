/*
 * Declares signing a user in with a username and password, and out.
 */
namespace AspAuthentication.Interfaces
{
    public interface IPortalMembershipProvider
    {
        bool LoginUser(string username, string password);
        void LogoutUser();
    }
}
