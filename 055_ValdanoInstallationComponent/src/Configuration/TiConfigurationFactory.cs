/*
 * Contract for building a TcConfiguration from an XML element.
 */
using System.Xml.Linq;

namespace Valdano.Installation.Component.Configuration
{
    public interface TiConfigurationFactory
    {
        TcConfiguration CreateConfiguration( XElement element );
    }
}
