/*
 * Contract for resolving duplicate file entries among the children of a given parent element.
 */
using System.Xml.Linq;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component.Services
{
    public interface TiFileDuplicateResolver
    {
        void ResolveDuplicates( XElement parent );
    }
}
