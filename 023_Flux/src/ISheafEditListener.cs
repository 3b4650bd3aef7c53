/*
 * Notified with the SH name of a modified Sheaf entry.
 */
namespace Flux;

public interface ISheafEditListener
{
    void OnSheafModified(SH name);
}
