/*
 * Property-change notification keyed by EProp, with methods to watch, unwatch and fire.
 */
using System.Runtime.CompilerServices;

namespace Flux {
  public delegate void PropChangedHandler(object sender, EProp prop);
  public interface INotifyPropChanged {
    /// <summary>
    /// When omitted, the compiler fills file and line with the calling location.
    /// </summary>
    void PWatch(PropChangedHandler handler,
      [CallerFilePath] string file = "", [CallerLineNumber] int line = 0);
    void PUnwatch(PropChangedHandler handler);
    void PFire(EProp prop);
  } // INotifyPropChanged
}
