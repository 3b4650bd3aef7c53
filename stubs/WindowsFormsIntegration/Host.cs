// Stand-in for WPF's WindowsFormsIntegration, for Mono only, which has no WPF: the host of a Windows Forms control in a
// WPF window. Given its child, it creates the child's window (under Mono a window of Mono's Windows Forms on the X
// display), as the real host does when it is loaded, so that the child's handle-created work runs (Flux's GL surface
// makes its OpenGL context there). The child is not placed in any WPF window, which the WPF stand-in cannot show. On
// Windows the real assembly in the GAC is loaded instead; no project compiles against this one.
namespace System.Windows.Forms.Integration {
	public class WindowsFormsHost : UIElement, IDisposable {
		Control mChild;
		public Control Child { get => mChild; set { mChild = value; mChild?.CreateControl(); } }
		public void Dispose() => mChild?.Dispose();
	}
}
