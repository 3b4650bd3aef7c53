/*
 * Contract for loading properties into a property service, either from a file path or from an XML
 * string.
 */
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component
{
    public interface TiPropertyFromFileLoader
    {
        void LoadProperties( string filePath, TiPropertyService propertyService );
        void LoadPropertiesFromXmlString( string xmlContent, TiPropertyService propertyService );
    }
}
