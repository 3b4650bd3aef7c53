/*
 * Contract for propagating file attributes through the configuration tree below a given root
 * element.
 */
using System.Xml.Linq;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component.Services
{
    public interface TiFileAttributePropagator
    {
        void PropagateAttributes( XElement root );
    }
}
