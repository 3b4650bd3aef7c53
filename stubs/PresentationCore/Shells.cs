// Stand-in for WPF's PresentationCore, for Mono only, which has no WPF. It holds empty shells of the event types that
// the installation's view models and their views' interfaces name (a view's Loaded event), so that Mono can load the
// view models behind a window that is not shown, and of the element class the bend tooler's GAP adjustment passes to
// its chooser (its brush is in Media.cs). Nothing raises the events. Clipboard is the process's own: it keeps the text
// given (loading a layout hands a missing material's name to the user there). No window shows, so none has a
// presentation source (Flux then takes the screen's scale as 1). On Windows the real assembly in the GAC
// is loaded instead; no project compiles against this one.
namespace System.Windows {
	public class RoutedEventArgs : EventArgs { }
	public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
	public class UIElement { public bool Focusable { get; set; } }
	public abstract class PresentationSource {
		public static PresentationSource FromVisual(Media.Visual visual) => null;
		public abstract Media.CompositionTarget CompositionTarget { get; }
	}
	public static class Clipboard {
		static string sText;
		public static void SetText(string text) => sText = text;
	}
}
