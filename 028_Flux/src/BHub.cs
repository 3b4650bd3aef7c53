namespace Flux {
	/// <summary>
	/// Application-wide hub: the current selection (one object, or a list when several are
	/// picked), the view model it was picked in, and the data repository plug-in.
	/// </summary>
	public class BHub {
		/// <summary>The data repository registered by Fennoza, or null.</summary>
		public static IDataRepository Repo;

		/// <summary>What is selected: null, one object, or a List&lt;object&gt; of several.</summary>
		public static object Selection;

		/// <summary>The view model the last pick was made in.</summary>
		public static object SelectionContainer;

		/// <summary>Called with the 2D mouse position when a click hits nothing in the scene.</summary>
		public static Action<Point2> ClickOnEmptySpace;

		public static void ClearSelection() {
			Selection = null;
			SelectionContainer = null;
		}

		/// <summary>
		/// Selects obj; with Ctrl it is added to (or, when already there, taken out of) the current
		/// selection instead.
		/// </summary>
		public static void SetSelection(object obj, EModifiers modifiers) {
			if ((modifiers & EModifiers.Ctrl) == 0 || Selection == null) {
				Selection = obj;
				return;
			}
			var list = Selection as List<object> ?? new List<object> { Selection };
			if (!list.Remove(obj)) list.Add(obj);
			Selection = list.Count == 0 ? null : list.Count == 1 ? list[0] : list;
		}
	}
}
