/*
 * Blurs a window while an instance lives, so it fits a using block.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace Dradetor {
  public sealed class Blurrer : IDisposable {

    Window mWin;

    #region Life
    /// <summary>
    /// Will blur the window 
    /// </summary>
    /// <param name="win"></param>
    public Blurrer(Window win, int radius = 5) {
      mWin = win;
      if(mWin != null)
        mWin.Effect = new BlurEffect() { Radius = radius };
    }
    #endregion

    #region IDisposable

    /// <summary>
    /// Disposing sets the window's Effect to null, not back to whatever it held before the
    /// constructor ran.
    /// </summary>
    public void Dispose() {
      if(mWin != null)
        mWin.Effect = null;
    }
    #endregion
  }
}
