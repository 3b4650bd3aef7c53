/*
 * Gives a shortcut's window state as 0 normal, 1 maximized or 2 minimized.
 */
namespace Dradetor
{
    public enum ShortcutWindowState
    {
        Normal = 0,
        Maximized = 1,
        Minimized = 2,
    }

}
