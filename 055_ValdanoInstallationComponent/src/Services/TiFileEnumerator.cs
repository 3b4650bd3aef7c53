/*
 * Contract for enumerating a package's files into an XML element, in three overloads: one adds a
 * string expander and a property service, and one adds a trailing-backslash compatibility switch
 * on top.
 */
using System.Xml.Linq;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component.Services
{
    public interface TiFileEnumerator
    {
        void EnumerateFiles( XElement baseElement, TiPackage package );
        void EnumerateFiles( XElement directoriesElement, TiPackage package, TiStringExpander stringExpander, TiPropertyService properties );
        void EnumerateFiles( XElement directoriesElement, TiPackage package, TiStringExpander stringExpander, TiPropertyService properties, bool useTrailingBackslashCompatibility );
    }
}
