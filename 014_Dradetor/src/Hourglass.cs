/*
 * Shows the wait cursor while any instance is undisposed. A shared counter makes sure nested
 * instances restore the normal cursor only when the last one is disposed.
 */
using System;
using System.Windows.Input;

namespace Dradetor {
  public sealed class Hourglass : IDisposable {

    #region Statics
    /// <summary>
    /// Counts the undisposed instances in the whole process.
    /// </summary>
    static int cAlive;

    /// <summary>
    /// Convenient static way of creating an hourglass
    /// </summary>
    public static IDisposable Here { get { return new Hourglass(); } }

    #endregion

    #region Life 
    public Hourglass() {

      if(++cAlive == 1)
        Mouse.OverrideCursor = Cursors.Wait;

    }
    #endregion

    #region IDisposable

    public void Dispose() {
      if(--cAlive == 0)
        Mouse.OverrideCursor = null;
    }
    #endregion
  }
}
