/*
 * Returns whether a given SH key is valid.
 */
namespace Dradetor
{
    public interface ISheafEditFilter
    {
        bool IsSHValid(SH sh);
    }
}
