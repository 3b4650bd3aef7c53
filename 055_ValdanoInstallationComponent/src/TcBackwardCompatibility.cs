/*
 * Holds one settable switch for trailing-backslash compatibility behaviour.
 */
using Valdano.Annotations;

namespace Valdano.Installation.Component
{
    [NameScoped("InstallationController")]
    [BindToSelf]
    public class TcBackwardCompatibility
    {
        /// <summary>
        /// Stays false until something sets it, as with any unset bool property.
        /// </summary>
        public bool IsTrailingBackslashCompatibilityEnabled { get; set; }
    }
}
