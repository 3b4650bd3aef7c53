// Stand-in for WPF's PresentationFramework, for Mono only, which has no WPF. It holds empty shells of the window
// classes and members that the programs' own classes derive from, keep in fields or name in a method beside their
// windowless paths (such as PUpdate -Silent), so that Mono can load and compile those paths. No window can be shown
// with it: Run and Show do nothing, except that Show(text) writes the text to standard error; no application runs, so
// Application.Current is null. On Windows the real assembly in the GAC is loaded instead; no project compiles against
// this one.
namespace System.Windows {
	public class Application {
		public static Application Current { get; }
		public ShutdownMode ShutdownMode { get; set; }
		protected virtual void OnStartup(StartupEventArgs e) { }
		public int Run() => 0;
	}
	public class StartupEventArgs { }
	public enum ShutdownMode { OnLastWindowClose, OnMainWindowClose, OnExplicitShutdown }
	public class Window : Controls.ContentControl { }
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
	public class ContentControl { public object Content { get; set; } }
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
