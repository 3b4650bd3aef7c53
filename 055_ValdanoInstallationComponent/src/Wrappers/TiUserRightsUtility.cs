/*
 * Declares granting a named user the right to log on as a service.
 */
namespace Valdano.Installation.Component.Wrappers
{
    public interface TiUserRightsUtility
    {
        void AllowLogonAsService(string userName);
    }
}
