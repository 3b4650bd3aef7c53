/*
 * Forwards the instance call to the static AllowLogonAsService of the same-named class in the
 * Interface namespace.
 */
namespace Valdano.Installation.Component.Wrappers
{
    public class TcUserRightsUtility : TiUserRightsUtility
    {
        #region Implementation of TiUserRightsUtility

        public void AllowLogonAsService(string userName)
        {
            Interface.TcUserRightsUtility.AllowLogonAsService(userName);
        }

        #endregion
    }
}
