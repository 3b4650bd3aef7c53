using System;

namespace Dradetor
{
    ///<summary>A class implementing this interface can report changes of arbitrary properties using the EProp enumeration</summary>
    public delegate void PropChangedHandler(object sender, EProp prop);

    /// <summary>
    /// Subscribers are keyed by handler. The file and line arguments record the caller of PWatch.
    /// </summary>
    public interface INotifyPropChanged
    {
        void PWatch(PropChangedHandler handler, String file = "", int line = 0);
        /// <summary>
        /// Pass the same delegate instance that was given to PWatch.
        /// </summary>
        void PUnwatch(PropChangedHandler handler);
        void PFire(EProp prop);
    }
}
