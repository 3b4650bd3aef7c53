/*
 * Carries a selection flag and reports changes through one property-changed handler. Setting
 * IsSelected fires Selection only when the value actually changes. InvalidateVisual queues a View
 * notification through BA.UIPost instead of firing it at once.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PropChanged = System.ComponentModel.PropertyChangedEventHandler;

namespace Flux {
  public abstract class SelectableObjBase : INotifyPropChanged {
    public bool IsSelected {
      get => _isSelected;
      set {
        if (_isSelected == value) return;
        _isSelected = value;
        PFire(EProp.Selection);
      }
    }
    protected SelectableObjBase() {
    }

    public void InvalidateVisual() {
      BA.UIPost(() => {
        PFire(EProp.View);
      });
    }

    private bool _isSelected;
    PropChangedHandler mPCHandler;
    public void PWatch(PropChangedHandler handler,
      [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) {
      BA.PWatch(ref mPCHandler, handler, file, line);
    }

    public void PUnwatch(PropChangedHandler handler) {
      BA.PUnwatch(ref mPCHandler, handler);
    }

    public void PFire(EProp prop) {
      mPCHandler.Fire(this, prop);
    }
  }
}
