// Stand-in for WPF's WindowsBase, for Mono only. Mono's own WindowsBase has no Dispatcher.Invoke(Action) (.NET 4.5), which
// the installation's view models name in the handlers that show an error box through the application's dispatcher, so
// Mono could not compile those handlers. Copied beside such view models' tests, it replaces Mono's WindowsBase there; it
// holds only those members: there is no dispatcher thread, so Invoke runs the action on the calling thread. On Windows the
// real assembly in the GAC is loaded instead; no project compiles against this one.
namespace System.Windows.Threading {
	public class DispatcherObject { public Dispatcher Dispatcher { get; } }
	public class Dispatcher { public void Invoke(Action callback) => callback(); }
}
