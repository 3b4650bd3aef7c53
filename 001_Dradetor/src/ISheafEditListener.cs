/*
 * Receives the SH key of a modified sheaf entry.
 */
namespace Dradetor
{
    public interface ISheafEditListener
    {
        void OnSheafModified(SH name);
    }
}
