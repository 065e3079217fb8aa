/*
 * Empty interface: implementing it requires no members at all.
 */
namespace AspAuthentication.Interfaces
{
    public interface IPortalProfileProvider
    {
    }
}
