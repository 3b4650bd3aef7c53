/*
 * Severity levels, with Error first, so the default value is Error.
 */
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Flux
{
    public enum ES
    {
        Error,
        Warning,
        Note,
    }
}
