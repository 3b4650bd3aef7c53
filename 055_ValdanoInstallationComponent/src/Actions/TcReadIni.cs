/*
 * During preparation, reads one value from an INI file and stores it in the named property.
 * Source, Section and Key are expanded before use, while the property name is taken as written. A
 * missing file, section or key gives an empty string instead of an error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("ReadIni")]
    public class TcReadIni : TcAction, TiPreparableAction
    {
        [DllImport("kernel32", SetLastError = true)]
        private static extern int GetPrivateProfileString(
            string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString,
            int nSize, string lpFileName);

        public TcReadIni(TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander,
                         XElement self)
            : base(logger, installationController, stringExpander, self)
        {
        }

        public void Prepare()
        {
            string property = GetAttribute("Property", true);
            string source = GetExpandedAttribute("Source", true);
            string section = GetExpandedAttribute("Section", true);
            string key = GetExpandedAttribute("Key", true);

            // The property is set even when the lookup found nothing, so an earlier value is
            // replaced by "".
            Properties.Set(property, GetIniValue(source, section, key));
        }

        /// <summary>
        /// Virtual and protected internal, so the Win32 read can be replaced by a subclass. Other
        /// Win32 errors are raised as Win32Exception through Try.
        /// </summary>
        protected internal virtual string GetIniValue(string source, string section, string key)
        {
            // The buffer holds 512 characters including the terminating null, so longer values are
            // cut off at 511 characters.
            var value = new StringBuilder(512);
            Try(() => {
                // A missing file, section or key yields the default "" and sets
                // ERROR_FILE_NOT_FOUND (2). Other errors are taken from the last Win32 error,
                // because the return value gives only the copied length.
                GetPrivateProfileString(section, key, "", value, value.Capacity, source);
                int error = Marshal.GetLastWin32Error();
                if (error != 0 && error != 2)
                {
                    throw new Win32Exception(error);
                }
            });

            return value.ToString();
        }
    }
}
