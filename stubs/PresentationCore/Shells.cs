// Stand-in for WPF's PresentationCore, for Mono only, which has no WPF. It holds empty shells of the classes that the
// engine's own classes keep in fields or name in a method beside their windowless paths (the bend tooler's GAP
// adjustment keeps a brush for its window and passes its content to the chooser), so that Mono can load them. Nothing is drawn with it. On Windows the real assembly in
// the GAC is loaded instead; no project compiles against this one.
namespace System.Windows {
	public class UIElement { }
}

namespace System.Windows.Media {
	public class Brush { }
}
