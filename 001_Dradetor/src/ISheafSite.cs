/*
 * Declares a sheaf holder (a name, a settable dictionary of values keyed by SH and a parent site)
 * and a handler taking a key and a value.
 */
using System.Collections.Generic;

namespace Dradetor
{
    public delegate void SheafChangedHandler(SH property, object value);

    public interface ISheafSite
    {
        string SHName { get; }
        Dictionary<SH, object> SHDict { get; set; }
        ISheafSite SHParent { get; }
    }
}
