using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Flux.UI
{
	/// <summary>
	/// Shared state and functions of the Flux desktop user interface: the application object, units of
	/// display, icons, pickers and the single-instance hand-over.
	/// </summary>
	public class UI
	{
		protected UI() { }

		/// <summary>The running WPF application.</summary>
		public static Application App;

		/// <summary>True while one of the application's windows is active.</summary>
		public static bool AppActive;

		public static bool CtrlPressed => Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
		public static bool ShiftPressed => Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

		/// <summary>The unit lengths are shown in by default.</summary>
		public static EUnit Unit
		{
			get => sUnit;
			set { sUnit = value; UnitX = value; }
		}
		static EUnit sUnit = EUnit.MM;

		/// <summary>The unit of the current document, which the display follows.</summary>
		public static EUnit UnitX = EUnit.MM;

		/// <summary>True when the default unit is inches.</summary>
		public static bool Inch => Unit == EUnit.Inch;

		/// <summary>Factor from millimetres to the display unit.</summary>
		public static double UnitScale => UnitX == EUnit.Inch ? 1 / 25.4 : 1;

		/// <summary>Name of the display unit.</summary>
		public static string UnitName => UnitX == EUnit.Inch ? "in" : "mm";

		/// <summary>Decimal places shown for lengths in the display unit.</summary>
		public static int UnitPrecision => UnitX == EUnit.Inch ? 4 : 2;

		/// <summary>A length in millimetres, shown in the display unit with its name.</summary>
		public static string WithUnit(double mm) => (mm * UnitScale).ToString("F" + UnitPrecision) + " " + UnitName;

		/// <summary>Asks whether an existing file (written by another program) may be overwritten.</summary>
		public static bool AskBeforeOverwrite(string file) =>
			MsgBox.Display(MsgBox.EStyle.YesNo, Path.GetFileName(file), file + "\n\nOverwrite?") == MsgBox.EResult.Yes;

		/// <summary>Screen area (device-independent pixels from the bottom) that floating windows keep clear.</summary>
		public static double AvoidRectBottom;

		/// <summary>True while a menu of the main window is open.</summary>
		public static bool IsSomeMenuOpen;

		/// <summary>Raised when the main window has been moved or resized.</summary>
		public static event Action MainWindowMoved;

		public static void FireMainWindowMoved() => MainWindowMoved?.Invoke();

		/// <summary>Style of an icon taken from the icon store.</summary>
		public enum EIconStyle { Normal, InverseSubtle, Annotated }

		/// <summary>Prepare the shared UI state; called once at start-up.</summary>
		public static void Init()
		{
		}

		/// <summary>
		/// A named mutex marks the first instance. A later instance forwards its arguments through a
		/// named pipe with the same name and shuts down; the first instance keeps listening and hands
		/// each batch to argsHandler on the UI thread.
		/// </summary>
		public static bool IsAlreadyRunning(Application application, string applicationID, string[] args, Action<string[]> argsHandler)
		{
			if (Mutex.TryOpenExisting(applicationID, out Mutex mutex))
			{
				if (args.Length > 0)
				{
					using (var pipeClient = new NamedPipeClientStream(".", applicationID, PipeDirection.Out))
					{
						try
						{
							pipeClient.Connect(3000);
							pipeClient.Write(JoinArgs(args));
						}
						catch { }
					}
				}
				application.Shutdown();
				return true;
			}

			mutex = new Mutex(true, applicationID);

			Task.Run(() =>
			{
				while (true)
				{
					using (var stream = new NamedPipeServerStream(applicationID, PipeDirection.In))
					{
						stream.WaitForConnection();
						string txt = stream.ReadString();
						stream.Disconnect();
						application.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, argsHandler, SplitArgs(txt));
					}
				}
			});

			application.Exit += (s, e) => mutex.Close();
			return false;
		}

		const string cSep = "[<sep>]";

		/// <summary>Arguments as one message for the running instance.</summary>
		public static string JoinArgs(string[] args) => string.Join(cSep, args);

		/// <summary>The arguments of a message from another instance.</summary>
		public static string[] SplitArgs(string txt) => txt.Split(new[] { cSep }, StringSplitOptions.None);

		/// <summary>An icon of the icon store ("wad:icons/NAME.png"), or an empty image when absent.</summary>
		public static BitmapSource GetUIIcon(string name, int size = 24, EIconStyle style = EIconStyle.Normal)
		{
			string url = $"wad:icons/{name}.png";
			if (!BA.ExistsRead(url))
				return BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
			using (Stream stm = BA.OpenRead(url))
			{
				BitmapSource bmp = LoadBitmapFromStream(stm);
				if (style == EIconStyle.Normal)
					return bmp;
				var fcb = new FormatConvertedBitmap(bmp, PixelFormats.Gray8, null, 0);
				fcb.Freeze();
				return fcb;
			}
		}

		/// <summary>An image control that shows a store icon.</summary>
		public static Image Icon(string name) => new Image { Source = GetUIIcon(name), Width = 24, Height = 24, Stretch = Stretch.Uniform };

		/// <summary>The image of a product logo ("wad:logos/NAME.png").</summary>
		public static BitmapSource GetFluxImage(string name)
		{
			string url = $"wad:logos/{name}.png";
			if (!BA.ExistsRead(url))
				return BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
			using (Stream stm = BA.OpenRead(url))
				return LoadBitmapFromStream(stm);
		}

		/// <summary>A frozen bitmap decoded from a stream.</summary>
		public static BitmapSource LoadBitmapFromStream(Stream stream)
		{
			var bmp = new BitmapImage();
			bmp.BeginInit();
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			bmp.StreamSource = stream;
			bmp.EndInit();
			bmp.Freeze();
			return bmp;
		}

		public static TextBlock MakeTextBlock(string text, Theme.EFont font = Theme.EFont.Std)
		{
			var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
			switch (font)
			{
				case Theme.EFont.Header: tb.FontSize = 16; tb.FontWeight = FontWeights.SemiBold; break;
				case Theme.EFont.SubHeader: tb.FontSize = 14; tb.FontWeight = FontWeights.SemiBold; break;
				case Theme.EFont.Heading1: tb.FontSize = 20; tb.FontWeight = FontWeights.Bold; break;
				case Theme.EFont.Title: tb.FontSize = 18; tb.FontWeight = FontWeights.SemiBold; break;
				case Theme.EFont.TextTitle: tb.FontWeight = FontWeights.SemiBold; break;
				case Theme.EFont.BigBold: tb.FontSize = 16; tb.FontWeight = FontWeights.Bold; break;
				case Theme.EFont.Small: tb.FontSize = 10; break;
				case Theme.EFont.Big: tb.FontSize = 16; break;
			}
			return tb;
		}

		public static TextBlock MakeTextBlock(int id, Theme.EFont font = Theme.EFont.Std) => MakeTextBlock(id.XL(), font);

		/// <summary>Animate dependency properties of an element to the given values (pairs of property, value).</summary>
		public static void AnimateProps(UIElement elem, double seconds, EventHandler done, params object[] propValues)
		{
			var dur = new Duration(TimeSpan.FromSeconds(seconds));
			for (int i = 0; i + 1 < propValues.Length; i += 2)
			{
				var dp = (DependencyProperty)propValues[i];
				var anim = new DoubleAnimation(Convert.ToDouble(propValues[i + 1]), dur);
				if (done != null && i == 0)
					anim.Completed += done;
				elem.BeginAnimation(dp, anim);
			}
		}

		/// <summary>Lay out a canvas and size it to its children.</summary>
		public static Size MeasureCanvas(Canvas canvas)
		{
			double w = 0, h = 0;
			foreach (UIElement e in canvas.Children)
			{
				e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				double l = Canvas.GetLeft(e), t = Canvas.GetTop(e);
				w = Math.Max(w, (double.IsNaN(l) ? 0 : l) + e.DesiredSize.Width);
				h = Math.Max(h, (double.IsNaN(t) ? 0 : t) + e.DesiredSize.Height);
			}
			canvas.Width = w;
			canvas.Height = h;
			return new Size(w, h);
		}

		/// <summary>Translate a window's captions: the table name holds pairs "control|string id".</summary>
		public static void TranslateCtrls(FrameworkElement elem, string table) => ALib.TranslateCtrls(elem, table);

		/// <summary>Let the user pick one of the given commands; None when cancelled.</summary>
		public static EGTag PickOne(params EGTag[] tags) => PickOne(false, tags);

		/// <summary>Let the user pick one of the given commands (as icons when asked); None when cancelled.</summary>
		public static EGTag PickOne(bool icons, params EGTag[] tags)
		{
			int i = PickOne(tags.Select(t => t == EGTag.Separator ? "-" : t.XL()), -1, true);
			return i < 0 ? EGTag.None : tags[i];
		}

		/// <summary>Let the user pick one of the given strings; the index or -1 when cancelled.</summary>
		public static int PickOne(IEnumerable<string> items, int selected = -1, bool atMouse = false, uint columns = 1)
		{
			var list = items.ToArray();
			int result = -1;
			var win = new Window { WindowStyle = WindowStyle.ToolWindow, SizeToContent = SizeToContent.WidthAndHeight, ShowInTaskbar = false, Owner = BA.MainWin };
			win.WindowStartupLocation = atMouse ? WindowStartupLocation.Manual : WindowStartupLocation.CenterOwner;
			if (atMouse)
			{
				var pt = BA.MainWin?.PointToScreen(Mouse.GetPosition(BA.MainWin)) ?? new Point();
				win.Left = pt.X; win.Top = pt.Y;
			}
			var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = (int)Math.Max(1, columns) };
			for (int i = 0; i < list.Length; ++i)
			{
				if (list[i] == "-")
				{
					grid.Children.Add(new Separator());
					continue;
				}
				int n = i;
				var b = new Button { Content = list[i], Margin = new Thickness(2), Padding = new Thickness(8, 2, 8, 2), FontWeight = i == selected ? FontWeights.Bold : FontWeights.Normal };
				b.Click += (s, e) => { result = n; win.Close(); };
				grid.Children.Add(b);
			}
			win.Content = grid;
			win.ShowDialog();
			return result;
		}

		public static int PickOne(string[] items) => PickOne(items, -1);

		/// <summary>Let the user pick an installed machine of the given kind; null when cancelled.</summary>
		public static Machine PickMC(Machine current)
		{
			string type = current.GetType().Name.Replace("Machine", "");
			var mcs = Machine.Installed.Where(a => a.Type == type).ToArray();
			int i = PickOne(mcs.Select(m => m.ToString()), Array.FindIndex(mcs, a => a.Id == current.Id), true);
			return i < 0 ? current : Machine.Get(mcs[i].Id);
		}
	}
}

namespace Flux.App
{
	/// <summary>
	/// Within Flux.App the name UI would otherwise resolve to the namespace Flux.UI; this makes
	/// UI.Member reach the shared UI functions.
	/// </summary>
	internal sealed class UI : Flux.UI.UI { }
}

namespace Flux.Internal
{
	/// <summary>UI.Member in Flux.Internal reaches the shared UI functions (see Flux.App.UI).</summary>
	internal sealed class UI : Flux.UI.UI { }
}
