/*
 * Contract for resolving duplicate registry entries among the children of a given parent element.
 */
using Valdano.Installation.Log;
using Microsoft.Win32;
using Valdano.Installation.Interfaces.XmlHelpers;
using System.Xml.Linq;

namespace Valdano.Installation.Component.Services
{
    public interface TiRegistryDuplicateResolver
    {
        void ResolveDuplicates( XElement parent );
    }
}
