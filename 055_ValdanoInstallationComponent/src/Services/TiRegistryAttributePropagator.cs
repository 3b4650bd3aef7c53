/*
 * Contract for propagating registry attributes through the configuration tree below a given root
 * element.
 */
using Microsoft.Win32;
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;
using System.Xml.Linq;

namespace Valdano.Installation.Component.Services
{
    public interface TiRegistryAttributePropagator
    {
        void PropagateAttributes( XElement root );
    }
}
