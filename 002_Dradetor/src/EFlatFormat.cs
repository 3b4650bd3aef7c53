/*
 * Names two flat file formats: DXF is 0 and GEO is 1.
 */
namespace Dradetor
{
    public enum EFlatFormat
    {
        DXF,
        GEO,
    }
}
