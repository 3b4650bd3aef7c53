/*
 * Two enumerations: the measuring system, and a value's type, text or number.
 */
namespace Lst.Model
{
    public enum TeMeasuringSystem
    {
        METRIC,
        IMPERIAL
    }
    public enum TeValueType
    {
        TEXT,
        NUMBER
    }
    
}
