// Stand-in for WPF's PresentationFramework, for Mono only, which has no WPF. It holds empty shells of the window
// classes and members that the programs' own classes derive from, keep in fields or name in a method beside their
// windowless paths (such as PUpdate -Silent), so that Mono can load and compile those paths. No window can be shown
// with it: Run does nothing and MessageBox.Show(text) writes the text to standard error; no application runs, so
// Application.Current is null. A window keeps the properties set on it, and showing it (which shows nothing) loads it
// and its content, as does content given to a shown window: the element's Loaded event is raised, which Flux's hidden
// rendering window needs (its panel hosts the GL surface when loaded). On Windows the real assembly in the GAC is
// loaded instead; no project compiles against this one.
namespace System.Windows {
	public class Application {
		public static Application Current { get; }
		public ShutdownMode ShutdownMode { get; set; }
		protected virtual void OnStartup(StartupEventArgs e) { }
		public int Run() => 0;
	}
	public class StartupEventArgs { }
	public enum ShutdownMode { OnLastWindowClose, OnMainWindowClose, OnExplicitShutdown }
	public class Window : Controls.ContentControl {
		public string Title { get; set; }
		public bool ShowInTaskbar { get; set; }
		public bool ShowActivated { get; set; }
		public WindowStyle WindowStyle { get; set; }
		public ResizeMode ResizeMode { get; set; }
		public double Top { get; set; }
		public double Left { get; set; }
		public void Show() => Load();
	}
	public enum WindowStyle { None, SingleBorderWindow, ThreeDBorderWindow, ToolWindow }
	public enum ResizeMode { NoResize, CanMinimize, CanResize, CanResizeWithGrip }
	public class FrameworkElement {
		// Kept as Delegate so that loading the class does not need PresentationCore, which has the handler's type.
		Delegate mLoaded, mUnloaded;
		public double Width { get; set; }
		public double Height { get; set; }
		public bool IsLoaded { get; private set; }
		public event RoutedEventHandler Loaded { add => mLoaded = Delegate.Combine(mLoaded, value); remove => mLoaded = Delegate.Remove(mLoaded, value); }
		public event RoutedEventHandler Unloaded { add => mUnloaded = Delegate.Combine(mUnloaded, value); remove => mUnloaded = Delegate.Remove(mUnloaded, value); }
		// The element joins a shown window: Loaded is raised once.
		internal virtual void Load() {
			if (IsLoaded) return;
			IsLoaded = true;
			((RoutedEventHandler)mLoaded)?.Invoke(this, new RoutedEventArgs());
		}
	}
	public class FrameworkPropertyMetadata : PropertyMetadata { public FrameworkPropertyMetadata(object defaultValue) : base(defaultValue) { } }
	public enum MessageBoxButton { OK, OKCancel, YesNoCancel = 3, YesNo }
	public enum MessageBoxImage { None, Error = 16, Question = 32, Warning = 48, Information = 64 }
	public enum MessageBoxResult { None, OK, Cancel, Yes = 6, No }
	public static class MessageBox {
		public static MessageBoxResult Show(string text) { Console.Error.WriteLine(text); return MessageBoxResult.OK; }
		public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) =>
			MessageBoxResult.None;
	}
}

namespace System.Windows.Controls {
	public class ContentControl : FrameworkElement {
		object mContent;
		public object Content { get => mContent; set { mContent = value; if (IsLoaded) (value as FrameworkElement)?.Load(); } }
		internal override void Load() {
			base.Load();
			(Content as FrameworkElement)?.Load();
		}
	}
	public class UserControl : ContentControl { }
	public class TextBlock { }
	public class ProgressBar { }
	public class Button { }
	public class Label { }
	public class Menu { }
	public class MenuItem { }
	public class StackPanel { }
	public class TextBox { }
	public class Border { }
	public class DockPanel { }
	public class ListView { }
	public class CheckBox { }
}

namespace System.Windows.Controls.Primitives {
	public class UniformGrid { }
}

namespace System.Windows.Documents {
	public class Hyperlink { }
	public class Run { }
}

namespace System.Windows.Data {
	public interface IValueConverter { }
}
