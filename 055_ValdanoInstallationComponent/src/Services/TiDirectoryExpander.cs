/*
 * Contract for expanding the directory entries found under a given configuration element.
 */
using System.Xml.Linq;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component.Services
{
    public interface TiDirectoryExpander
    {
        void ExpandDirectories( XElement element );
    }
}
