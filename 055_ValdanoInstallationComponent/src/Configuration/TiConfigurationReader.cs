/*
 * Contract for loading a TcConfiguration either from a stream or from an already parsed XDocument.
 */
using System.IO;
using System.Xml.Linq;

namespace Valdano.Installation.Component.Configuration
{
    public interface TiConfigurationReader
    {
        TcConfiguration LoadConfiguration( Stream source );
        TcConfiguration LoadConfiguration( XDocument document );
    }
}
