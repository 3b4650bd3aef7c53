/*
 * Central dispatch for keys: clients register handlers tagged with an EClient, kept sorted by that
 * value, and Inject offers a key to them in that order until one returns true. Nothing is
 * dispatched while disabled, before any Listen call, in menu mode, under a modal loop, or with
 * Ctrl held, except for Left, Right and F. Keys the focused element is judged able to use itself
 * are not dispatched either.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using KeyHandler = System.Func<System.Windows.Input.Key, bool>;

namespace Flux {
	public static class KeyNotify {
		public enum EClient {
			ShortLived,   // menu, edit
			MouseDragger,
			PanelNavigate,
			ModeBar,
			Navigator,
			TechAgent,
			FXWindow,
			GlobPanel,
			CmdBar,
			FluxDocEditor,
			MainWindow,
			Flux,
			FXMainWin
		}

		static InputManager mIM;
		public static void Listen(EClient client, KeyHandler func) {
			if(mIM == null)
				mIM = InputManager.Current;
			mListeners.Add(new Entry { Client = client, Func = func });
			// List.Sort is not stable, so handlers of the same client have no guaranteed order;
			// more than 16 listeners is flagged and their clients are logged.
			mListeners.Sort();
			if(mListeners.Count > 16) {
				Debug.Suspicious(34);
				foreach(var nib in mListeners)
					Log.Out("{0} ", nib.Client);
				Log.OutL();
			}
		}
		public static void StopListening(KeyHandler keyHandler) {
			var idx = mListeners.FindIndex(a => a.Func == keyHandler);
			if(idx != -1)
				mListeners.RemoveAt(idx);
		}
		public static bool IsDisabled { get; set; }

		/// <summary>
		/// True means the focused element keeps the key: Left or Right in a TextBox or FSpinBox,
		/// Enter where NeedsEnter is set, PageUp or PageDown in a ComboBox, and otherwise other
		/// keys in controls from the System.Windows.Controls or Flux.Controls namespaces. Up, Down,
		/// Enter and Escape are otherwise never kept, and F in a non-tab-stop TextBox goes to the
		/// listeners.
		/// </summary>
		private static bool CanHandleKey(IInputElement elem, Key key) {
			if(elem == null)
				return false;
			var type = elem.GetType();
			#region My own components can always distribute my keys
			if(elem is FTPanel)
				return true;
			#endregion
			var name = type.Name;
			#region ComboBox or any TextBox
			if(key==Key.Left||key==Key.Right) {
				if(name == "TextBox" || name == "FSpinBox")
					return true;
			}
			if(key == Key.Enter) {
				var de = elem as UIElement;
				if(de != null && (bool)de.GetValue(BA.NeedsEnterProperty))
					return true;
			}
			if(key==Key.Up||key==Key.Down||key==Key.Enter||key==Key.Escape) {
				return false;
			}
			if(key==Key.PageDown||key==Key.PageUp) {
				if(name == "ComboBox")
					return true;
			}
			if(key == Key.F) {
				var te = elem as System.Windows.Controls.TextBox;
				if(te != null && !te.IsTabStop)
					return false;
			}
			var fullname = type.FullName;
			if(fullname.StartsWith("System.Windows.Controls.") || fullname.StartsWith("Flux.Controls."))
				return true;
			#endregion
			return false;
		}
		public static bool Inject(Key key) {
			#region return pre-conditions
			if(IsDisabled ||
					mIM == null ||
					mIM.IsInMenuMode ||
					ComponentDispatcher.IsThreadModal) {
				return false;
			}
			if(BA.CtrlPressed&&key!=Key.Left&&key!=Key.Right&&key!=Key.F)
				return false;
			#endregion
			#region Detect the capability of the focused element
			var ke = Keyboard.FocusedElement;
			if(CanHandleKey(Keyboard.FocusedElement, key))
				return false;
			#endregion
			// Iterates a copy so handlers may register or unregister during dispatch.
			var listeners = mListeners.ToList();
			foreach(var nib in listeners) {
				if(nib.Func(key))
					return true;
			}
			return false;
		}
		private struct Entry : IComparable<Entry> {
			public EClient Client;
			public KeyHandler Func;

			public int CompareTo(Entry other) {
				return (int)Client-(int)other.Client;
			}
		}
		private static List<Entry> mListeners = new List<Entry>();
	}
}
