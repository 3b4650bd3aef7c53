/*
 * Static helpers for a WPF front end, with shared state kept in static fields for the whole
 * process. Nested BladePanel view stacks are tracked in push order: each new stack's outermost
 * ancestor is pushed into the enclosing stack, and it is popped again when the stack unloads. Init
 * runs once and installs this class's rendering, dispatching, timer, converter and tooltip helpers
 * as callbacks on Hub, Figure and PX, then keeps Unit in step with factory data. The rest builds
 * controls, loads and caches images and brushes, and places popups near the cursor while steering
 * them clear of registered rectangles. It also enforces a single running instance through a named
 * mutex and passes command-line arguments through a named pipe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dradetor.Controls;
using Flux.API;

namespace Dradetor
{
	/// <summary>
	/// Every member is static; the caches (icons, brushes, typefaces, splitter ratios) are created
	/// lazily and live for the rest of the process.
	/// </summary>
	[PStatic]
	public static class UI
	{
		/// <summary>
		/// Attached to a pushed BladePanel, it holds the element that PushStack pushed into the
		/// enclosing stack for it. PopStack pops only stacks whose value is non-null, and it resets
		/// the value to null afterwards.
		/// </summary>
		public static readonly DependencyProperty VSRootProperty = DependencyProperty.RegisterAttached("VSRoot", typeof(FrameworkElement), typeof(UI),
            new PropertyMetadata(null));

		/// <summary>
		/// Stacks in push order; the last entry is the current stack (VS), and a nested stack
		/// always comes after the stack that encloses it.
		/// </summary>
		static List<BladePanel> sViewStacks = new List<BladePanel>();

		/// <summary>
		/// PushStack pushes this many zero-size placeholders before each nested root, and PopStack
		/// pops the same number after popping the root, so the two counts have to match.
		/// </summary>
		const int maxCacheBlades = 5;

		/// <summary>
		/// Prefix joined to relative names before PX.OpenRead, e.g. "icons/16/save.png" becomes
		/// "wad:ui/icons/16/save.png".
		/// </summary>
		public static string ImageRoot = "wad:ui/";

		/// <summary>
		/// Makes the stack current and, when an enclosing stack exists, pushes five placeholders
		/// followed by the new stack's outermost ancestor into it. The stack pops itself when it
		/// unloads.
		/// </summary>
		public static void PushStack(BladePanel stack)
		{
			// Read before Add, because afterwards VS would return the new stack itself.
			BladePanel cur = VS;

			sViewStacks.Add(stack);

			// An Unloaded event that fires a second time does nothing, because IndexOf no longer
			// finds the stack.
			stack.Unloaded += new RoutedEventHandler((a, b) =>
				{
					PopStack(stack);
				});

			// Topmost FrameworkElement ancestor of the stack; this is what appears as a blade in
			// the enclosing stack.
			FrameworkElement 	vsroot = GetRoot(stack);

			if (cur != null)
			{
				// Zero width, height and blade width keep the placeholders from taking any visible
				// room.
				for (int i = 0; i < maxCacheBlades; i++)
				{
					var 	dummy = new Border() { Width = 0, Height = 0 };
							BladePanel.SetBladeWidth(dummy, 0);
					cur.Push(dummy);
				}

				// The root is recorded only when Push returns an element. If it returns null,
				// PopStack finds no root for this stack and pops nothing from the enclosing stack.
				if (cur.Push(vsroot) != null)
					SetVSRoot(stack, vsroot);
			}
		}

		/// <summary>
		/// Does nothing for a stack that was never pushed. Otherwise the given stack is removed
		/// together with the stacks pushed after it, which lie nested inside it, the most recent
		/// first; each root is popped from the new current stack followed by the five
		/// placeholders.
		/// </summary>
		public static void PopStack(BladePanel stack)
		{
			// IndexOf returns -1 for a stack that is not in the list, for example one already
			// removed by an earlier pop.
			int	idx = sViewStacks.IndexOf(stack);
			if (idx < 0)
				return;

			// Removes entries from the end until the count equals idx, so the target is removed
			// too. With [A, B, C], popping B removes C and then B.
			while (sViewStacks.Count > idx)
			{
				BladePanel last = sViewStacks.RemoveLast();

				FrameworkElement	vsroot = GetVSRoot(last);
			
				if (vsroot != null)
				{
					// VS is read after RemoveLast, so it is the stack that encloses the one just
					// removed.
					if (VS != null)
					{
						// The root comes off before the placeholders, which is the reverse of
						// PushStack's order.
						VS.Pop(vsroot);
						for (int i = 0; i < maxCacheBlades; i++)
							VS.Pop();
						SetVSRoot(last, null);
					}
				}
			}
		}

		/// <summary>
		/// Follows Parent links upward and returns the last FrameworkElement reached. It returns
		/// null when elem has no parent, and it never returns elem itself.
		/// </summary>
		static FrameworkElement GetRoot(FrameworkElement elem)
		{
			FrameworkElement	result = null;

			for (DependencyObject p = elem.Parent; p != null ; p = elem.Parent)
				if (p is FrameworkElement pe)
					result = elem = pe;

			return result;
		}

		public static FrameworkElement GetVSRoot(DependencyObject obj)
		{
			return (FrameworkElement)obj.GetValue(VSRootProperty);
		}

		public static void SetVSRoot(DependencyObject obj, FrameworkElement value)
		{
			obj.SetValue(VSRootProperty, value);
		}

		/// <summary>
		/// Null when no stack has been pushed.
		/// </summary>
		public static BladePanel VS => sViewStacks.LastOrDefault();

		/// <summary>
		/// Backing values for the modifier-key properties. They are read only when BA.Testing is
		/// set, which lets tests inject key state.
		/// </summary>
		static bool mAltPressed;
		static bool mCtrlPressed;
		static bool mCapsOn;

		public static bool IsSomeMenuOpen;
		/// <summary>
		/// Outside tests the getter queries the live keyboard (either Alt key); the setter only
		/// changes the value that tests see. Ctrl, CapsOn and Shift work the same way.
		/// </summary>
		public static bool	AltPressed
		{
			get { return BA.Testing ? mAltPressed : Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt); }
			set { mAltPressed = value; }
		}

		public static Application App { get; set; }
		public static bool	AppActive { get; set; }
		public static bool	CtrlPressed
		{
			get { return BA.Testing ? mCtrlPressed : Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl); }
			set { mCtrlPressed = value; }
		}

		public static bool    CapsOn
		{
			get { return BA.Testing ? mCapsOn : Keyboard.IsKeyToggled(Key.CapsLock); }
			set { mCapsOn = value; }
		}

		/// <summary>
		/// System double-click time plus 10 ms, capped at 300 ms. A system value of 500 gives 300,
		/// and 250 gives 260.
		/// </summary>
		public static int	DoubleClickTime => Math.Min(300, System.Windows.Forms.SystemInformation.DoubleClickTime + 10);

		static EUnit	mUnit;

		public static event EventHandler UnitChanged;
		/// <summary>
		/// The setter raises UnitChanged only on a real change, with a null sender, so setting the
		/// same unit again is silent.
		/// </summary>
		public static EUnit	Unit {
			get { return mUnit; }
			set {
				if (mUnit == value)
					return;

				mUnit = value;

				UnitChanged?.Invoke(null, new EventArgs());
			}
		}

		/// <summary>
		/// A missing attribute means no scaling (factor 1).
		/// </summary>
		public static double	GetScale(SemanticsAttribute attr) => attr == null ? 1 : GetScale(attr.Value);
		public static double 	GetScale(ESemantics sem) => PX.GetScale(sem, Unit);
		/// <summary>
		/// Maps a semantics value to a shared converter instance. Any value without a case returns
		/// null, so callers need to handle that.
		/// </summary>
		public static UIConverter 	GetConverter(ESemantics sem)
		{
			switch (sem)
			{
				case ESemantics.Area:		return NumberConverter.Area;
				case ESemantics.RunTime:	return NumberConverter.RunTime;
				case ESemantics.Time:		return NumberConverter.Time;
				case ESemantics.Percentage:	return NumberConverter.Percentage;
				case ESemantics.Margin:		return MarginConverter.It;
				case ESemantics.Bound:		return MarginConverter.Bound;
				case ESemantics.Length:		return NumberConverter.Length;
				case ESemantics.Material:	return TSConverter.It;
				case ESemantics.Tool:		return ToolingStatusConverter.It;
				case ESemantics.Size:		return SizeConvert.Flat;
				case ESemantics.Model:		return SizeConvert.Model;
				case ESemantics.YesNo:		return YesNoConvert.It;
				case ESemantics.Weight:		return NumberConverter.Weight;
				case ESemantics.Clamp:		return ClampConverter.It;
				case ESemantics.State:		return EnumConvert.State;
				case ESemantics.Status:     return StatusConvert.It;
				case ESemantics.Fault:		return EnumConvert.Error;
				case ESemantics.User:		return UserConverter.It;
				case ESemantics.Machine:	return MachineConverter.It;
				case ESemantics.ErrorCode:  return ErrorCodeConverter.It;
				case ESemantics.Points:     return PointsConvert.It;
				default:					return null;
			}
		}

		/// <summary>
		/// Unlike the overload above, only Margin and Clamp return shared instances; every other
		/// value gets a new NumberConverter built from it, so Area here does not return
		/// NumberConverter.Area.
		/// </summary>
		public static UIConverter 	GetConverter(SemanticsAttribute attr) =>
			attr == null ? null : attr.Value switch
			{
				ESemantics.Margin => MarginConverter.It,
				ESemantics.Clamp => ClampConverter.It,
				_ => new NumberConverter(attr.Value)
			};

		/// <summary>
		/// Reads PX.Env.Unit directly rather than the cached Unit property. Angle, slope,
		/// percentage, run time and kN/m legends do not depend on the unit; semantics without a
		/// legend return null.
		/// </summary>
		public static string 	GetUnitLegend(ESemantics semantics)
		{
			bool	inch = PX.Env.Unit == EUnit.Inch;

			switch (semantics)
			{
				case ESemantics.Angle:
				case ESemantics.Slope:		return "°";
				case ESemantics.Percentage:	return "%";
				case ESemantics.Size:
				case ESemantics.Length:
				case ESemantics.Model:
				case ESemantics.PrinterItemW: return inch ? "in" : "mm";
				case ESemantics.Nip_Speed:	return inch ? "in/s" : "mm/s";
				case ESemantics.Area:		return inch ? "sq ft" : "sq m";
				case ESemantics.RunTime:	return "sec";
				case ESemantics.W_per_m:	return "kN/m";
				case ESemantics.Weight:		return inch ? "lb" : "kg";
				case ESemantics.Points:		return inch ? "in" : "mm";
				default:					return null;
			}
		}

		public static string 	GetUnitLegend(SemanticsAttribute attr) => attr == null ? null : GetUnitLegend(attr.Value);

		public static bool InchDebug => Debug.GetBool(EDbg.ShowInches);
		public static bool Inch => Unit == EUnit.Inch;
		/// <summary>
		/// Factor from millimetres to the display unit: 254 mm times 1/25.4 gives 10 in, and metric
		/// keeps the factor at 1.
		/// </summary>
		public static double UnitScale => Unit == EUnit.Inch ? 1/25.4 : 1;
		public static bool Metric => Unit == EUnit.Metric;

		public static bool ShiftPressed
		{
			get { return BA.Testing ? mShiftPressed : Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift); }
			set { mShiftPressed = value; }
		}

		static bool mShiftPressed;

		public static int UIThreadID { get; private set; }

		/// <summary>
		/// Rectangles that NudgeToAvoid steers placements away from; the list stays null until
		/// AddAvoidRect is first called.
		/// </summary>
		static List<Bound2>	sAvoidRects;

		public static void	AddAvoidRect(Bound2 rect)
		{
			if (sAvoidRects == null)
				sAvoidRects = new List<Bound2>();

			sAvoidRects.Add(rect);
		}

		/// <summary>
		/// props alternates property and target value, e.g. (OpacityProperty, 0.0, WidthProperty,
		/// 120.0), so its length must be even. A Color target gets a ColorAnimation; any other
		/// target is unboxed as double, so an int target throws InvalidCastException. All
		/// animations run together in one storyboard, and completed runs when the storyboard
		/// finishes.
		/// </summary>
		public static void	AnimateProps(DependencyObject elem, double seconds, System.Action completed, params object[] props)
		{
			Duration	dur = new Duration(TimeSpan.FromSeconds(seconds));
			Storyboard 	storyboard = new Storyboard();

			for (int i = 0 ; i < props.Length ; i += 2)
			{
				DependencyProperty 	prop = (DependencyProperty)props[i];
				AnimationTimeline	a;

				if (props[i+1] is Color)
					a = new ColorAnimation((Color)props[i+1], dur);
				else
					a = new DoubleAnimation((double)props[i+1], dur);

				Storyboard.SetTarget(a, elem);
				Storyboard.SetTargetProperty(a, new PropertyPath(prop));
				storyboard.Children.Add(a);
			}

			if (completed != null)
				storyboard.Completed += (s, e) =>
					{
						completed();
					};

			storyboard.Begin();
		}

		/// <summary>
		/// Runs the chooser through PX.RunDialog and returns whatever its Color holds once the
		/// dialog closes.
		/// </summary>
		public static Color32	ChooseColor(System.Windows.Window owner, Color32 input)
		{
			var	dlg = new ColorChooser(owner, input);
			
			PX.RunDialog(dlg);

			return dlg.Color;
		}

		/// <summary>
		/// One-shot delay on the dispatcher of the calling thread. The handler unsubscribes itself
		/// and stops the timer before calling act, so act runs exactly once.
		/// </summary>
		static void	DoAfter(int ms, System.Action act)
		{
			var	dt = new DispatcherTimer();
			dt.Interval = TimeSpan.FromMilliseconds(ms);

			// Declared first as null so that the lambda can refer to itself when it unsubscribes.
			EventHandler	tickHandler = null;

			tickHandler = (a, b) =>
				{
					dt.Tick -= tickHandler;
					dt.IsEnabled = false;
					act();
				};

			dt.Tick += tickHandler;
			dt.IsEnabled = true;
		}

		public static event EventHandler MainWindowMoved;

		public static void FireMainWindowMoved()
		{
			// The sender is a new object rather than null.
			MainWindowMoved?.Invoke(new object(), new EventArgs());
		}

		/// <summary>
		/// Returns null for an empty name or when PX.OpenRead returns no stream. Otherwise the
		/// stream is decoded and then disposed; a stream that is not a MemoryStream is copied
		/// first, so the image does not read from the disposed original.
		/// </summary>
		public static BitmapSource GetDradetorImage(string filename)
		{
			if (string.IsNullOrEmpty(filename))
				return null;

			using (Stream instm = PX.OpenRead(ImageRoot + filename))
				return instm == null ? null : LoadBitmapFromStream(instm);
		}

		/// <summary>
		/// GetCursorPos gives physical screen pixels. Without relativeTo these are divided by
		/// PX.DPIScale, so (300, 150) at scale 1.5 becomes (200, 100). With relativeTo,
		/// PointFromScreen converts them; if that throws (for example, when the visual is not
		/// connected to a presentation source), the raw pixel point is returned unscaled.
		/// </summary>
		public static Point	GetMousePos(Visual relativeTo = null)
		{
			Flux.SafeNativeMethods.POINT	pt = default;

			Flux.SafeNativeMethods.GetCursorPos(ref pt);
			var	result = new Point(pt.X, pt.Y);

			if (relativeTo == null)
				return new Point(result.X / PX.DPIScale, result.Y / PX.DPIScale);

			try
			{
				return relativeTo.PointFromScreen(result);
			}
			catch (Exception)
			{
				return result;
			}
		}

		public enum EIconStyle
		{
			Normal,
			AlphaMask,
			Disabled,
			/// <summary>
			/// Has the same value as Disabled, so both select the same image and the same cache
			/// entry.
			/// </summary>
			Transparent = Disabled,
		};

		/// <summary>
		/// The cache key joins name, size and style text, e.g. "save16Normal", and is compared
		/// without regard to case. AlphaMask and Disabled are derived from the Normal icon through
		/// a recursive call that caches the Normal icon as well. A missing file is cached as null
		/// and not looked up again.
		/// </summary>
		public static BitmapSource GetUIIcon(string name, int size = 16, EIconStyle style = EIconStyle.Normal)
		{
			string fname = name + size + style;

			if (sIcons == null)
				sIcons = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);

			if (!sIcons.TryGetValue(fname, out BitmapSource bmp))
			{
				switch (style)
				{
					case EIconStyle.Normal:		bmp = GetDradetorImage($"icons/{size}/{name}.png"); break;
					case EIconStyle.AlphaMask:	bmp = MakeAlphaMask(GetUIIcon(name, size), Theme.IconGlowColor); break;
					case EIconStyle.Disabled:	bmp = MakeDisabled(GetUIIcon(name, size)); break;
				}

				sIcons.Add(fname, bmp);
			}

			return bmp;
		}

		static Dictionary<string, BitmapSource>	sIcons;

		public static Image Icon(string name)
		{
			// Always the 16-pixel Normal icon, wrapped in an Image control.
			return GetUIIcon(name, 16).ToImage();
		}

		static bool 	sInited;
		static readonly object sInitLock = new object();

		/// <summary>
		/// The lock and flag make only the first call do the wiring; later calls return at once,
		/// even when they pass a different mainWindow.
		/// </summary>
		public static void Init(Window mainWindow = null)
		{
			lock (sInitLock)
			{
				if (sInited)
					return;

				sInited = true;

				// Until App is set, the timer factories return null instead of a timer.
				Hook.GetSlidingTimer = (action, interval) => App == null ? null : new SlidingTimer(action, interval);
				Hook.GetSlidingTimerWithArgs = (action, obj, interval) => App == null ? null : new SlidingTimer(action, obj, interval);

				Hub.SelectionChanged +=   (s, e) => { Glob.Select(Hub.Selection); };
				// Without a real selection change, Glob is re-selected only while GlobHost is
				// closed.
				Hub.SelectionUnchanged += (s, e) => { if (!GlobHost.IsOpen) Glob.Select(Hub.Selection); };

				// The display work is queued on the main window's dispatcher through UIPost, which
				// does nothing while PX.MainWin is null.
				Glob.CurrentGlobChanged += (s, e) => UIPost(() =>
				{
					GlobHost.Display(Glob.Current);
				});

				Glob.ToolTipGlobChanged += (s, e) => UIPost(() =>
				{
					TooltipFrame.Display(Glob.ToolTipSrc);
				});

				// From here on, Hub and Figure reach this class's tooltip, delay, rendering,
				// invoking, editing and bitmap-loading code through these delegates.
				Hub.MakeTooltip = TooltipPanel.MakeForObj;
				Hub.AfterDelegate = DoAfter;
				Hub.ContentRenderer = RenderContent;
				Hub.UIInvoker = UIExec;
				Hub.UserOpFunc = UserEdit.Do;
				Figure.LoadBitmap = LoadBitmapFigure;

				if (mainWindow != null)
					PX.MainWin = mainWindow;

				// Captures the calling thread's context, which is the UI context only when Init
				// runs on the UI thread.
				PX.SyncContext = SynchronizationContext.Current;
				Hub.GetConverterFunc = GetConverter;
				FBrush.Init();

				// Assigned to the field so that no UnitChanged event fires during start-up. Later
				// changes to the Unit factory data go through the setter and do raise it.
				mUnit = PX.Env.Unit;

				PX.FactoryDataChanged += (data, oldVal, newVal) =>
				{
					if (data == EFactoryData.Unit)
						Unit = PX.Env.Unit;
				};
			}
		}

		/// <summary>
		/// If a mutex named applicationID already exists, any arguments are sent to the running
		/// instance and this application shuts down (true is returned even when there are no
		/// arguments). Otherwise this process creates the mutex, holding it from the start, and
		/// starts a background listener that passes each received batch of arguments to
		/// argsHandler.
		/// </summary>
		public static bool IsAlreadyRunning(Application application, string applicationID, string[] args, Action<string[]> argsHandler)
		{
			Mutex	mutex;

			if (Mutex.TryOpenExisting(applicationID, out mutex))
			{
				if (args.Length > 0)
				{
					using (var	pipeClient = new NamedPipeClientStream(".", applicationID, PipeDirection.Out))
					{
						try
						{
							// Waits up to 3000 ms for the running instance; a failed connect or
							// write is swallowed, and shutdown goes ahead anyway.
							pipeClient.Connect(3000);
							string	txt = string.Join("[<sep>]", args);
							pipeClient.Write(txt);
						}
						catch {}
					}
				}

				application.Shutdown();
				return true;
			}

			mutex = new Mutex(true, applicationID);

			// Runs forever on a pool thread: each loop accepts one client, reads one string,
			// disconnects, then handles the text.
			var	listenForMessages = new Action(() =>
				{
					while (true)
					{
						using (var	stream = new NamedPipeServerStream(applicationID, PipeDirection.In))
						{
							stream.WaitForConnection();
							string	txt = stream.ReadString();
							stream.Disconnect();

							var	list = new List<string>();

							while (true)
							{
								int	i = txt.IndexOf("[<sep>]");

								if (i == -1)
								{
									list.Add(txt);
									break;
								}

								list.Add(txt.Substring(0, i));
								// Skips the 7 characters of "[<sep>]". For "a.fx[<sep>]b.fx" the
								// loop yields "a.fx" and then "b.fx".
								txt = txt.Substring(i+7, txt.Length-(i+7));
							}

							// Queued at ApplicationIdle priority on the UI dispatcher, with the
							// array passed as argsHandler's single argument.
							application.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, argsHandler, list.ToArray());
						}
					}
				});

			Task.Run(() => listenForMessages());

			// The mutex lives until the application exits, which keeps later launches detecting
			// this instance.
			application.Exit += (s, e) =>
				{
					mutex.Close();
				};

			return false;
		}

		/// <summary>
		/// Always disposes stm. The bitmap is decoded synchronously, and any exception, or an image
		/// that fails to load, gives null.
		/// </summary>
		public static Figure	LoadBitmapFigure(Stream stm)
		{
			BitmapSource	src = null;

			try
			{
				using (stm)
					src = LoadBitmapFromStream(stm, true);
			}
			catch (Exception)
			{
				return null;
			}

			if (src == null)
				return null;

			return src.ToFigure();
		}

		public static Figure	LoadBitmapFigure(string file)
		{
			// A missing file gives null rather than an exception.
			if (!File.Exists(file))
				return null;

			using (Stream strm = File.OpenRead(file))
				return LoadBitmapFigure(strm);
		}

		/// <summary>
		/// A stream that is not a MemoryStream is copied into one, rewound and used instead, so the
		/// image never depends on the caller's stream. With synchronous set, OnLoad decodes
		/// everything during EndInit.
		/// </summary>
		public static BitmapSource LoadBitmapFromStream(Stream stm, bool synchronous = false)
		{
			if (!(stm is MemoryStream))
			{
				var	newStm = new MemoryStream();
				stm.CopyTo(newStm);
				newStm.Position = 0;
				stm = newStm;
			}

			var	image = new BitmapImage();
				
			image.BeginInit();
			image.StreamSource = stm;
			if (synchronous)
				image.CacheOption = BitmapCacheOption.OnLoad;
			image.EndInit();

			// A frozen bitmap can be used from any thread. If it cannot be frozen yet (still
			// downloading), it is frozen when the download completes.
			if (image.CanFreeze)
				image.Freeze();
			else
				image.DownloadCompleted += FreezeBitmap;

			return image;
		}

		/// <summary>
		/// Runs once per image: it unsubscribes itself, disposes the image's source stream, and
		/// then freezes the image.
		/// </summary>
		private static void FreezeBitmap(object sender, EventArgs e)
		{
			BitmapImage image = sender as BitmapImage;

			(sender as BitmapImage).DownloadCompleted -= FreezeBitmap;

			image.StreamSource.Dispose();
			image.Freeze();
		}

		/// <summary>
		/// Converts to Bgra32 if needed. Every pixel whose alpha byte is above 0x40 becomes the
		/// opaque mask colour; all others are left as they are. A mask of R=255, G=128, B=0 gives
		/// 0xFFFF8000. A pixel with alpha 0x41 is replaced, while one with alpha 0x40 is not.
		/// </summary>
		internal static unsafe BitmapSource MakeAlphaMask(BitmapSource input, Color32 mask)
		{
			if (input == null)
				return null;

			if (input.Format != PixelFormats.Bgra32) 
				input = new FormatConvertedBitmap(input, PixelFormats.Bgra32, null, .5);
			
			var	output = new WriteableBitmap(input);
			
			output.Lock();

			int	width = output.PixelWidth, height = output.PixelHeight;
			uint	col = (uint)(0xff000000 + (mask.R << 16) + (mask.G << 8) + mask.B);

			for (int y = 0 ; y < height ; y++)
			{
				// BackBufferStride is in bytes, so dividing by 4 gives the number of 32-bit pixels
				// per row, and the row start is advanced by that many ints.
				uint* 	pixel = (uint*)((int*)output.BackBuffer + y * output.BackBufferStride/4);

				for (int x = 0 ; x < width ; x++)
				{
					uint	p = *pixel;

					if ((p & 0xff000000) > 0x40000000)
						*pixel = col;

					pixel++;
				}
			}
				
			output.Unlock();
			output.Freeze();

			return output;
		}

		/// <summary>
		/// Returns the names chosen in the file dialog. When Kitting is not licensed, the "All
		/// Assembly files" entry is removed first, which moves every later filter one position
		/// earlier.
		/// </summary>
		public static List<string>	SelectFiles(ESelectFile kind = ESelectFile.DesignFiles, bool multiple = true)
		{
			int		filterindex = 0;
			string[]	types = sCADTypes;

			if (!Lic.Kitting)
				types = types.Where(x => !x.StartsWithIC("All Assembly files|")).ToArray();

			System.Action<Border, string>	renderthumb = OpenFileThumbnail.Render;

			if (kind == ESelectFile.JobFiles || kind == ESelectFile.Job)
			{
				// Slot 3 of the filter list is overwritten with the generated job filter before
				// the dialog opens.
				filterindex = 3;
				types[3] = JobFilterTypes;
			}
			else if (kind == ESelectFile.FlatFile)
				filterindex = 4;
			else if ((int)kind == 99999)
				filterindex = 5;
			else if ((int)kind == 100000)
			{
				renderthumb = null;
				types = sTurretTypes;
			}

			// The dialog key is built from kind, so each kind gets its own key.
			var		dlg = new FileDialog(FileDialog.Mode.Open, "PX.Main.Open." + kind.ToString())
						{
							RenderThumbnail = renderthumb,
							FilterIndex = filterindex,
							Filters = types,
							MultiSelect = multiple,
						};

			dlg.Run(PX.TopWindow);
			return dlg.FileNames;
		}

		static readonly string[]	sTurretTypes = new string[] { "Turret Files|*.tur" };

		/// <summary>
		/// Each entry is "label|patterns", with the patterns separated by semicolons.
		/// </summary>
		static readonly string[]	sCADTypes = new string[]
		{
			"All parts|*.obj;*.sat;*.sab;*.ipt;*.dlv;*.exp;*.model;*.session;*.CATDrawing;*.CATPart;*.CATShape;*.CGM;*.3dxml;*.dxf;*.fx;*.fxjob;*.fxsheet;*.arc;*.mf1;*.unv;*.pkg;*.igs;*.iges;" +
				"*.ifc;*.ifczip;*.3d;*.pdg;*.job;*.lyt;*.mech;*.x_t;*.x_b;*.xmt;*.xmt_txt;*.jt;*.prc;*.neu;*.prt;*.xas;*.prt.*;*.xpr;*.rdm;*.prt;*.par;*.pwd;*.psm;*.sldprt;*.stp;*.step;*.stp.z;*.stl;" +
				"*.geo;*.u3d;*.vda;*.vrml;*.wrl;*.fxprf;*.csv",

			"All 3D parts|*.sat;*.sab;*.ipt;*.dlv;*.exp;*.model;*.session;*.CATDrawing;*.CATPart;*.CATShape;*.CGM;*.3dxml;*.arc;*.mf1;*.unv;*.pkg;*.igs;*.iges;*.ifc;*.ifczip;*.3d;" +
				"*.x_t;*.x_b;*.xmt;*.xmt_txt;*.jt;*.prc;*.asm;*.neu;*.prt;*.xas;*.prt.*;*.xpr;*.rdm;*.prt;*.asm;*.par;*.pwd;*.psm;*.sldprt;*.stp;*.step;*.stp.z;*.stl;*.u3d;*.vda;*.vrml;*.wrl;*.fx;*.fxprf",

			"All 2D files|*.dxf;*.fx;*.pdg;*.job;*.lyt;*.fxlyt",

			"All JOB files|*.csv;*.xls;*.xlsx",

			"All Assembly files|*.iam;*.asm;*.asm.*;*.sldasm;*.catproduct;*.igs;*.iges;*.stp;*.step;*.stp.z;*.sat;*.sab;*.3d;*.csv;*.lyt;*.job",
			
			"Flat parts|*.dxf;*.pdg;*.fx;*.geo",

			"3D Object files|*.obj",
			"ACIS files|*.sat;*.sab",
			"Autodesk Inventor files|*.iam;*.ipt",
			"CATIA V4 files|*.dlv;*.exp;*.model;*.session",
			"CATIA V5 files|*.CATDrawing;*.CATPart;*.CATProduct;*.CATShape;*.CGM",
			"CATIA V6 files|*.3dxml",
			"DXF files|*.dxf",
			"Flux Native files|*.fx;*.fxjob;*.fxsheet",
			"I-deas files|*.arc;*.mf1;*.unv;*.pkg",
			"IGES files|*.igs;*.iges",
			"Industry foundation class files|*.ifc;*.ifczip",
			"MetaCAM files|*.3d;*.pdg;*.job;*.lyt",
			"Mechanism files|*.mech",
			"Parasolid files|*.x_t;*.x_b;*.xmt;*.xmt_txt",
			"Siemens PLM files|*.jt",
			"PDF-3D files|*.pdf",
			"PRC files|*.prc",
			"Pro/E files|*.asm;*.neu;*.prt;*.xas;*.xpr;*.prt.*",
			"Rhino 3D files|*.rdm",
			"Siemens NX files|*.prt",
			"Solid Edge files|*.asm;*.par;*.pwd;*.psm",
			"Solidworks files|*.sldasm;*.sldprt",
			"STEP files|*.stp;*.step;*.stp.z",
			"STL files|*.stl",
			"Valdano GEO files|*.geo",
			"Universal 3D files|*.u3d",
			"VDA-FS files|*.vda",
			"VRML files|*.vrml,*.wrl",
		};

		/// <summary>
		/// Last splitter ratio for each tag, shared by every grid built with that tag for as long
		/// as the process runs.
		/// </summary>
		[PStatic]
		static Dictionary<string, double>	sGridSplits = new Dictionary<string, double>();

		/// <summary>
		/// Used as a dictionary key: default struct equality compares name, style and weight, so
		/// each combination creates only one Typeface.
		/// </summary>
		struct Font
		{
			static readonly Dictionary<Font, Typeface> sFonts = new Dictionary<Font, Typeface>();

			string 				Name;
			FontStyle			Style;
			FontWeight 			Weight;

			public static Typeface GetTypeface(string name, FontWeight weight, FontStyle style)
			{
				var 	key = new Font { Name = name, Style = style, Weight = weight };

				if (!sFonts.TryGetValue(key, out Typeface tf))
					sFonts[key] = tf = new Typeface(new FontFamily(key.Name), key.Style, key.Weight, FontStretches.Normal);

				return tf;
			}
		}

		readonly static string[]	sExcludedExts = new string[] { ".csv" };
		/// <summary>
		/// Built on first use and then cached. It starts with *.csv and adds each distinct
		/// extension from PX.JobFileTypes other than ".csv"; .prt and .asm also get a versioned
		/// pattern. For [".csv", ".xlsx", ".prt"] the result is "All JOB
		/// files|*.csv;*.xlsx;*.prt;*.prt.*". The Except and Contains checks are case-sensitive.
		/// </summary>
		public static string JobFilterTypes =>
			!sJobFilterTypes.IsBlank() ? sJobFilterTypes : sJobFilterTypes = "All JOB files|" + "*.csv" +
				string.Join("", PX.JobFileTypes.Distinct().Except(sExcludedExts).Select(jobExt => sCreoFileExts.Contains(jobExt) ? $";*{jobExt};*{jobExt}.*" : ";*" + jobExt));

		static readonly List<string>	sCreoFileExts = new List<string> { ".prt", ".asm" };
		static string		sJobFilterTypes;

		/// <summary>
		/// A default button is bold and answers Enter, and it takes focus on a later posted turn,
		/// but only if it is enabled at that point.
		/// </summary>
		static Button MakeButton(string text, bool isDefault)
		{
			var 	button = new PXButton() { Content = text, Focusable = true };
					button.SetFont();

			if (isDefault)
			{
				button.IsDefault = true;
				PX.Post(() => { if (button.IsEnabled) button.Focus(); });
				button.FontWeight = FontWeights.Bold;
			}

			return button;
		}

		public static Button MakeButton(int idStr, bool isDefault = false) => MakeButton(XLator.XL(idStr), isDefault);
		/// <summary>
		/// Only the Enum overload also sets a translated tooltip.
		/// </summary>
		public static Button MakeButton(Enum idStr, bool isDefault = false) => MakeButton(XLator.XL(idStr), isDefault).SetTooltip(XLator.XLTip(idStr));
		public static Button MakeButton(ES es, bool isDefault = false) => MakeButton(XLator.XL(es), isDefault);
		public static Brush MakeBrush(uint color) => PX.Clr(color).ToBrush();

		/// <summary>
		/// Keeps each pixel's colour and caps its alpha at 69: alpha 255 becomes 69, while alpha 40
		/// stays 40.
		/// </summary>
		public static BitmapSource MakeDisabled(this BitmapSource input)
		{
			if (input == null)
				return null;

			if (input.Format != PixelFormats.Bgra32) 
				input = new FormatConvertedBitmap(input, PixelFormats.Bgra32, null, .5);
			
			var	output = new WriteableBitmap(input);
			
			output.Lock();

			int	width = output.PixelWidth, height = output.PixelHeight;

			for (int y = 0 ; y < height ; y++)
			{
				unsafe
				{
					uint* 	pixel = (uint*)((int*)output.BackBuffer + y * output.BackBufferStride/4);

					for (int x = 0 ; x < width ; x++)
					{
						uint	p = *pixel;

						uint	a = Math.Min((p & 0xff000000)>>24, 69);
						p = (p & 0x00ffffff) + (a<<24);
						*pixel = p;

						pixel++;
					}
				}
			}
				
			output.Unlock();
			output.Freeze();

			return output;
		}

		public static Rectangle MakeDottedBorder()
		{
			// Dash pattern of 1 on and 2 off, in units of stroke thickness; frozen so that it can
			// be shared.
			var	dashVector = new DoubleCollection() { 1, 2 };
				dashVector.Freeze();

			var	result = new Rectangle();

			result.Stroke = Brushes.Gray;
			result.StrokeThickness = 1;
			result.StrokeDashArray = dashVector;

			return result;
		}

		/// <summary>
		/// Ink bounds of the text: horizontally from the leading overhang to the width minus the
		/// trailing overhang; vertically, the bottom is the line height plus OverhangAfter, and the
		/// top is Extent above that bottom.
		/// </summary>
		public static Bound2 GetExtents(this FormattedText text)
		{
			double x = 0;
			double xMin = x		+ text.OverhangLeading;
			double xMax = x 	+ text.Width - text.OverhangTrailing;
			double yMax = 0		+ text.Height + text.OverhangAfter;
			double yMin = yMax 	- text.Extent;

			return new Bound2(xMin, yMax, xMax, yMin);
		}

		/// <summary>
		/// styles is a comma-separated list such as "Red, Bold, Italic". Each token is tried as a
		/// brush, then as a weight, then as a style. Brush and weight keep their first match, while
		/// a later style token replaces an earlier one. A size of 0 takes the theme's size, and the
		/// theme weight applies when no weight token matches.
		/// </summary>
		public static FormattedText MakeFormattedText(string text,
							Theme.EFont font = Theme.EFont.Default,
							string styles = null, double size = 0)
		{
			(string family, double sz, string weight) = Theme.GetAttributes(font);

			if (size == 0)
				size = sz;

			Brush		brush  = null;
			FontWeight  weight2 = FontWeights.Normal;
			FontStyle   fstyle = FontStyles.Normal;
			bool		gotBrush = false, gotStyle = false, gotWeight = false;

			if (!styles.IsBlank())
				foreach (string s in styles.Split(","))
				{
					string	s2 = s.Trim();

					if (!gotBrush)
					{
						if (gotBrush = s2.TryConvert(out Brush brsh))
						{
							brush = brsh;
							continue;
						}
					}

					if (!gotWeight)
						if (gotWeight = s2.TryConvert(out FontWeight weit))
						{
							weight2 = weit;
							continue;
						}

					if (!gotStyle)
						if (s2.TryConvert(out FontStyle fsty))
							fstyle = fsty;
				}

			if (!gotWeight)
				weight2 = PX.Convert<FontWeight>(weight);

			return MakeFormattedText(text, brush, family, weight2, fstyle, size);
		}

		/// <summary>
		/// Without a brush, the theme text colour is used. Text is shaped for the current UI
		/// culture, left to right, with PX.DPIScale as pixels per DIP.
		/// </summary>
		static FormattedText MakeFormattedText(string text,
												Brush		brush,
												string		font,
												FontWeight weight,
												FontStyle	style,
												double		size)
		{
			Typeface	tf = Font.GetTypeface(font, weight, style);

			if (brush == null)
				brush = Theme.TextColor.ToBrush();

			return new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, size, brush,
							PX.DPIScale);
		}

		/// <summary>
		/// A ratio saved for this tag overrides the argument; ratio 0.3 gives star sizes of 0.3 and
		/// 0.7 on either side of an auto-sized 4-pixel splitter. The splitter's Tag holds the tag
		/// and the grid for the drag handlers.
		/// </summary>
		public static Grid MakeGridWithSplitter(FrameworkElement first, FrameworkElement second, string tag, double ratio = .5, bool column = true)
		{
			var	grid = new Grid();

			if (sGridSplits.ContainsKey(tag))
				ratio = sGridSplits[tag];

			GridLength	gridFirst = new GridLength(ratio, GridUnitType.Star);
			GridLength	gridSecond = new GridLength(1-ratio, GridUnitType.Star);

			if (column)
			{
				var	splitter = new GridSplitter { Width = 4, Background = PX.Clr(160, 160, 168).ToBrush(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch, Focusable = false, Tag = Tuple.Create(tag, grid) };
				splitter.DragCompleted += OnVSplitterDragComplete;

				grid.AddColumn(gridFirst).AddColumn(GridLength.Auto).AddColumn(gridSecond);
				grid.Add(first, 0, 0).Add(splitter, 0, 1).Add(second, 0, 2);
			}
			else
			{
				var	splitter = new GridSplitter { Height = 4, Background = PX.Clr(160, 160, 168).ToBrush(), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch, Focusable = false, Tag = Tuple.Create(tag, grid) };
				splitter.DragCompleted += OnHSplitterDragComplete;

				grid.AddRow(gridFirst).AddRow(GridLength.Auto).AddRow(gridSecond);
				grid.Add(first, 0, 0).Add(splitter, 1, 0).Add(second, 2, 0);
			}

			return grid;
		}

		/// <summary>
		/// Saves the new ratio from the actual column widths, clamped to 0.001–0.999 and rounded to
		/// 4 places. Widths of 300 and 700 store 0.3.
		/// </summary>
		static void OnVSplitterDragComplete(object sender, DragCompletedEventArgs e)
		{
			var	splitter = (GridSplitter)sender;
			var	tuple = (Tuple<string, Grid>)splitter.Tag;
			var	grid = tuple.Item2;
			double	first = grid.ColumnDefinitions[0].ActualWidth;
			double	second = grid.ColumnDefinitions[2].ActualWidth;
			double	ratio = Math.Round(Math.Clamp(first / (first + second), 0.001, 0.999), 4);

			sGridSplits[tuple.Item1] = ratio;
		}
		/// <summary>
		/// Same as the vertical handler, but measured on row heights.
		/// </summary>
		static void OnHSplitterDragComplete(object sender, DragCompletedEventArgs e)
		{
			var	splitter = (GridSplitter)sender;
			var	tuple = (Tuple<string, Grid>)splitter.Tag;
			var	grid = tuple.Item2;
			double	first = grid.RowDefinitions[0].ActualHeight;
			double	second = grid.RowDefinitions[2].ActualHeight;
			double	ratio = Math.Round(Math.Clamp(first / (first + second), 0.001, 0.999), 4);

			sGridSplits[tuple.Item1] = ratio;
		}

		/// <summary>
		/// Collapses every child, then shows elem across all rows and columns from cell (0, 0). Its
		/// old row is stored in Canvas.Left and its old column in Canvas.Top, so RestoreElem can
		/// put it back.
		/// </summary>
		public static Grid MaximizeElem(this Grid grid, FrameworkElement elem)
		{
			grid.ShowAll(false);

			elem.Visibility = Visibility.Visible;

			if (grid.RowDefinitions.Count > 0)
				Grid.SetRowSpan(elem, grid.RowDefinitions.Count);

			if (grid.ColumnDefinitions.Count > 0)
				Grid.SetColumnSpan(elem, grid.ColumnDefinitions.Count);

			int 	x = Grid.GetRow(elem);
			int 	y = Grid.GetColumn(elem);

			Grid.SetRow(elem, 0);
			Grid.SetColumn(elem, 0);

			Canvas.SetLeft(elem, x);
			Canvas.SetTop(elem, y);

			return grid;
		}

		/// <summary>
		/// Shows every child, including any that were collapsed before maximizing. The stored row
		/// and column are restored only when they are not negative.
		/// </summary>
		public static Grid RestoreElem(this Grid grid, FrameworkElement elem)
		{
			grid.ShowAll();

			Grid.SetRowSpan(elem, 1);
			Grid.SetColumnSpan(elem, 1);

			int 	x = (int)Canvas.GetLeft(elem);
			int 	y = (int)Canvas.GetTop(elem);

			if (x >= 0)
				Grid.SetRow(elem, x);

			if (y >= 0)
				Grid.SetColumn(elem, y);

			return grid;
		}

		/// <summary>
		/// A null panel is returned unchanged; only FrameworkElement children are affected.
		/// </summary>
		public static T ShowAll<T>(this T panel, bool show = true) where T : Panel
		{
			if (panel != null)
				panel.Children.OfType<FrameworkElement>().ForEach(x => x.Visibility = show ? Visibility.Visible : Visibility.Collapsed);

			return panel;
		}

		public static PXCheckBox		MakeCheckBox(string text, bool ischecked = false, double size = 0, int gutter = 5)
		{
			// The default size is the height of "Ay" in the default font, rounded to the nearest
			// whole number.
			if (size <= 0)
				size = (int)(Measure("Ay").Height + .5);

			return new PXCheckBox(text, ischecked, size, gutter);
		}

		public static ComboBox		MakeCombo<TEnum>(Predicate<TEnum> pred = null)
		{
			IEnumerable<TEnum>	list = Enum.GetValues(typeof(TEnum)).Cast<TEnum>();

			if (pred != null)
				list = list.Where(x => pred(x));

			return MakeCombo<TEnum>(list);
		}

		/// <summary>
		/// Items are (value, translated text) tuples, so SelectedValue gives the enum value (Item1)
		/// while Item2 is displayed.
		/// </summary>
		public static ComboBox		MakeCombo<TEnum>(IEnumerable<TEnum> list)
		{
			var	combo = new ComboBox();
			combo.SelectedValuePath = "Item1";
			combo.DisplayMemberPath = "Item2";
			combo.SetMinWidth(80).SetPadding();
			combo.ItemsSource = list.Select(x => Tuple.Create(x, XLator.XL(x)));

			return combo;
		}

		public static Label			MakeLabel(Enum idStr) => MakeLabel(XLator.XL(idStr));

		public static Label			MakeLabel(string text) =>
			new Label { Content = text }.SetPadding(0).Set(VerticalAlignment.Center);

		public static Label			MakeLabel(object content) =>
			new Label { Content = content }.SetPadding(0).Set(VerticalAlignment.Center);

		public static TextBlock		MakeTextBlock(string text, Theme.EFont size) => new TextBlock { Text = XLator.XL(text) }.SetFont(size);
		public static TextBlock		MakeTextBlock(int idString) => new TextBlock { Text = XLator.XL(idString) }.SetFont();
		public static TextBlock		MakeTextBlock(Enum idString, Theme.EFont font = Theme.EFont.Default) => new TextBlock { Text = XLator.XL(idString) }.SetFont(font);
		public static TextBlock		MakeTextBlock(string text) => MakeTextBlock(text, Theme.EFont.Default);

		/// <summary>
		/// None gives a transparent brush. Other grains use the cached tiled texture brush, and
		/// since that brush is a shared instance, setting its Opacity affects every user of it.
		/// </summary>
		public static Brush 		ToBrush(this EGrain grain)
		{
			if (grain == EGrain.None)
				return Brushes.Transparent;

			var	imgbrsh = MakeTexBrush(grain == EGrain.Horizontal ? "h-grain" : "v-grain");
				imgbrsh.Opacity = .7;
			return imgbrsh;
		}

		/// <summary>
		/// Brushes are cached by image name, regardless of case. Each one tiles the image at its
		/// own pixel size without stretching.
		/// </summary>
		public static ImageBrush	MakeTexBrush(string imageName)
		{
			if (imageName.IsBlank())
				return null;

			if (sBrushes == null)
				sBrushes = new Dictionary<string, ImageBrush>(StringComparer.OrdinalIgnoreCase);

			if (!sBrushes.TryGetValue(imageName, out ImageBrush brush))
			{
				var	image = GetDradetorImage("tex/{0}.png".Fmt(imageName));

				brush = new ImageBrush(image) { Stretch = Stretch.None, TileMode = TileMode.Tile, Viewport = new Rect(0, 0, image.PixelWidth, image.PixelHeight), ViewportUnits = BrushMappingMode.Absolute };

				sBrushes.Add(imageName, brush);
			}

			return brush;
		}

		static Dictionary<string, ImageBrush>	sBrushes;

		public static TextBlock		MakeDueText(int due, Theme.EFont font = Theme.EFont.Default)
		{
			var	dt = BConverters.DueToDT(due);
			var	due2 = MakeTextBlock(dt.XLDue(true), font);

			// Dates before today are drawn orange-red and semibold.
			if (dt < DateTime.Today)
			{
				due2.Foreground = Brushes.OrangeRed;
				due2.FontWeight = FontWeights.SemiBold;
			}

			due2.SetTooltip(Markdown.Render($"{Str.Due}: *{dt.XL()}*", Theme.EFont.Bigger));
			return due2;
		}

		/// <summary>
		/// Null when the part has no job item or JobStatus has no information for it.
		/// </summary>
		public static PXWorkQ		MakeStatusQ(PartVM part)
		{
			if (part?.JobItem == null)
				return null;

			return MakeStatusQ(part.JobItem.JobID, part.JobItem.ID);
		}

		public static PXWorkQ		MakeStatusQ(Id job, Id jobitem)
		{
			var	info = JobStatus.Get(job, jobitem);

			if (info == null)
				return null;

			return
				new PXWorkQ(PXWorkQ.EFlag.OnlyLabel)	{ Width = 80, Height = 18, HorizontalAlignment = HorizontalAlignment.Left }
					.SetMargin(0,2)
					.SetStatus(info);
		}

		/// <summary>
		/// A null text leaves any existing tooltip in place.
		/// </summary>
		public static void		SetTooltip(FrameworkElement elem, string text)
		{
			if (text != null)
				elem.ToolTip = Markdown.Render(text, 300);
		}

		/// <summary>
		/// Returns the furthest right and bottom edges reached by any child, measuring each child
		/// first. A child with no Left or Top set counts as being at 0, so one at left 10 with
		/// width 50 extends the size to 60. The result is never negative.
		/// </summary>
		public static Size MeasureCanvas(Canvas canv)
		{
			double 		x2 = 0, y2 = 0;

			foreach (FrameworkElement elem in canv.Children.OfType<FrameworkElement>())
			{
				Size size = elem.Measure();

				double 	x = Canvas.GetLeft(elem);

				if (x.IsNaN())
					x = 0;

				double y = Canvas.GetTop(elem);

				if (y.IsNaN())
					y = 0;

				if (!size.Width.IsNaN())
					x2 = Math.Max(x2, size.Width + x);

				if (!size.Height.IsNaN())
					y2 = Math.Max(y2, size.Height + y);
			}

			return new Size(x2, y2);
		}

		public static Size Measure(string text, Theme.EFont font = Theme.EFont.Default) =>
			MakeFormattedText(text, font).Size();

		/// <summary>
		/// Clamps the window into the main rectangle, then moves it off each avoid rectangle (grown
		/// by InflatedL(16)) that it overlaps. The move goes toward the side of the main rectangle
		/// away from the obstacle's centre, and whichever of the horizontal and vertical moves is
		/// smaller wins. With main 0..1000 by 0..800, a 100×50 window at (400, 380) and an obstacle
		/// of 300..600 by 350..450: dy = 450−380 = 70 and dx = 600−400 = 200, so y becomes 450.
		/// </summary>
		public static Point	NudgeToAvoid(Bound2 w)
		{
			Rect		rect = PX.RCMainScaled;
			double		cx = w.Width;
			double		cy = w.Height;
			double		x = (w.XMin).Clamp(rect.Left, rect.Right-cx);
			double		y = (w.YMin).Clamp(rect.Top, rect.Bottom-cy);

			if (sAvoidRects != null)
			{
				foreach (Bound2 rect2 in sAvoidRects)
				{
					Bound2	b = rect2.InflatedL(16);

					if (x > b.XMax || x + cx < b.XMin || y > b.YMax || y + cy < b.YMin)
						continue;

					double dy = (b.YMin + b.YMax) > (rect.Top + rect.Bottom) ? b.YMin - cy - y : b.YMax - y;
					double dx = (b.XMin + b.XMax) > (rect.Left + rect.Right) ? b.XMin - cx - x : b.XMax - x;

					// The chosen offset is truncated to a whole number before it is applied.
					if (Math.Abs(dx) < Math.Abs(dy))
						x += (int)dx;
					else
						y += (int)dy;
				}
			}

			x = x.Clamp(rect.Left, rect.Right-cx);
			y = y.Clamp(rect.Top, rect.Bottom-cy);
			return new Point(x, y);
		}

		/// <summary>
		/// Keeps a window at least 32 units inside every edge of the main rectangle.
		/// </summary>
		public static void NudgeIntoView(Window w)
		{
			var		size = w.Measure();
			Rect	rect = PX.RCMainScaled;
			int		adjust = 32;

			w.Left 	 = w.Left.Clamp(rect.Left+adjust, rect.Right-size.Width-adjust);
			w.Top 	 = w.Top.Clamp(rect.Top+adjust, rect.Bottom-size.Height-adjust);
		}

		public static EGTag		PickOne(params EGTag[] choices) => PickOne(choices.ToList());

		/// <summary>
		/// Shows a borderless menu at the cursor (at least 10% of the primary screen width from the
		/// left), with access keys A, B, C… given to items but not to separators. Clicking an item
		/// stores its tag and closes the menu. Enter, or closing without a click, returns
		/// EGTag.None; an empty list also returns None.
		/// </summary>
		public static EGTag		PickOne(IList<EGTag> choices)
		{
			if (choices.IsBlank())
				return EGTag.None;

			Point		pos = GetMousePos();
			double		w = SystemParameters.PrimaryScreenWidth;

			var			outerPanel = new Window 
							{
								SizeToContent = SizeToContent.WidthAndHeight,
								Owner = PX.TopWindow,
								Left = Math.Max(pos.X, .1*w),
								Top = pos.Y,
								Effect = new DropShadowEffect(),
								Tag = EGTag.None,
								ResizeMode = ResizeMode.NoResize,
								WindowStyle = WindowStyle.None,
								SnapsToDevicePixels = true,
								ShowInTaskbar = false,
								Background = FBrush.CtrlBgrd,
								Focusable = true
							};

			outerPanel.KeyDown += (s, e) => { if (e.Key == Key.Enter) outerPanel.Close(); };

						outerPanel.SetFont();
			var		stack = new StackPanel { Margin = Geo.Thk(2) };
			var		border = new Border { BorderThickness = Geo.Thk(1), BorderBrush = FBrush.DlgBorder, Child = stack };
			
			char	key = 'A';

			for (int i = 0 ; i < choices.Count ; i++)
			{
				var		tag = choices[i];

				if (tag == EGTag.Separator)
					stack.Add(new Separator());
				else
				{
					string		label = "_{0}  {1}".Fmt(key++, XLator.XL(tag));
					MenuItem	menuItem = new MenuItem { Header = label };

					menuItem.Click += (s,e) =>
						{
							outerPanel.Tag = tag;
							outerPanel.Close();
						};

					stack.Add(menuItem);
				}
			}

			outerPanel.Content = border;
			outerPanel.Loaded += (a,b) => NudgeIntoView(outerPanel);

			PX.RunDialog(outerPanel);
								
			return (EGTag)outerPanel.Tag;
		}

		/// <summary>
		/// Returns -1 when the picker was closed with Escape; otherwise it returns the picker's
		/// selection. The owner is focused again afterwards.
		/// </summary>
		public static int		PickOne(IEnumerable<string> choices, int nDefault = 0, bool enumerate = false, Window owner = null)
		{
			if (owner == null)
				owner = PX.TopWindow;

			var	dlg = new SimplePicker(choices, nDefault, enumerate, owner);

			PX.RunDialog(dlg);

			owner.Focus();

			if (dlg.WasEscapePressed)
				return -1;

			return dlg.Selection;
		}

		/// <summary>
		/// Lists each part with its thumbnail, name, RM text and status, and returns the index of
		/// the clicked item. It returns -1 for an empty list, or when the menu closes without a
		/// click.
		/// </summary>
		public static int		PickOne(IList<PartVM> parts, Action<PartVM> cbMouseOver = null)
		{
			if (parts.IsBlank())
				return -1;

			Point		pos = UI.GetMousePos();
			var			outerPanel = new Window 
							{
								SizeToContent = SizeToContent.WidthAndHeight,
								Owner = PX.TopWindow,
								Left = Math.Max(pos.X, .1*SystemParameters.PrimaryScreenWidth),
								Top = pos.Y,
								ResizeMode = ResizeMode.NoResize,
								WindowStyle = WindowStyle.None,
								SnapsToDevicePixels = true,
								ShowInTaskbar = false,
								Background = FBrush.DlgBgrd,
								Focusable = true
							};

			outerPanel.KeyDown += (s, e) => { if (e.Key == Key.Enter) outerPanel.Close(); };

			outerPanel.SetFont();
			int			nSelected = -1;
			outerPanel.Loaded += (a,b) => NudgeIntoView(outerPanel);

			StackPanel 	stack = new StackPanel().SetMargin();
			Border 		border = new Border { BorderBrush = FBrush.DlgBorder, Child = stack }.SetBorder();
			ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = border };
			// Job references are shown only when the parts come from more than one job.
			bool		showJobRef = parts.Any(x => x.Job != parts[0].Job);

			for (int i = 0 ; i < parts.Count ; i++)
			{
				var 		vm = parts[i];
				string		title = vm.Item.Name;
				var			thumbData = DB.GetThumbnail(vm.Item);
				var			thumb = new StackPanel { Orientation = Orientation.Horizontal }.Set(HorizontalAlignment.Left).ZeroMargin();

				if (!thumbData.IsBlank())
				{
					var		icon = LoadBitmapFromStream(new MemoryStream(thumbData)).ToIcon(Color32.Transparent, 50);
					var		border2 = new Border { MinWidth = 50, Child = icon };

					thumb.Add(border2);
					border2.Effect = new DropShadowEffect { BlurRadius = 5, ShadowDepth = 1, Color = Colors.Gray, Opacity = .8 };
				}

				var			stack2 = new StackPanel().Set(HorizontalAlignment.Left).SetMargin(10,0,0,0)
									.Add(MakeTextBlock(title, Theme.EFont.Bigger).SetWeight(FontWeights.SemiBold));

				string		str = vm.Item.RM;

				// This is true only when JobItem exists and has a non-blank PO number; a PO number
				// takes precedence over the job reference.
				if (!vm.JobItem?.PONumber.IsBlank() ?? false)
					str += ", " + vm.JobItem.PONumber;
				else if (showJobRef)
					str += ", " + vm.Job.JobRef;

				stack2.Add(MakeTextBlock(str, Theme.EFont.Bigger).SetWeight(FontWeights.Light));

				PXWorkQ	statusq = MakeStatusQ(vm);

				if (statusq != null)
					stack2.Add(statusq);

				var			label = MakeLabel(stack2);
				
				thumb.Add(label);

				MenuItem 	menuItem = new MenuItem { Tag = i, Header = thumb };

				if (cbMouseOver != null)
					menuItem.MouseEnter += (a,b) => cbMouseOver?.Invoke(vm);

				menuItem.Click += (s,e) => { nSelected = (int)((MenuItem)s).Tag; outerPanel.Close(); };
				stack.Add(menuItem);
			}

			outerPanel.Content = sv;
			PX.RunDialog(outerPanel);
			return nSelected;
		}

		/// <summary>
		/// Null gives an empty string, enums are translated, and Due values become dates. Other
		/// values are scaled by the semantics, using three decimals when the scale is below 0.1
		/// (e.g. 0.05) and two otherwise.
		/// </summary>
		public static string 	ToS(object obj, ESemantics sem)
		{
			if (obj == null)
				return "";

			if (obj is Enum id)
				return XLator.XL(id);

			if (sem == ESemantics.Due)
				return BConverters.DueToDT((int)obj).XL();

			double 		scale = GetScale(sem);

			return ToS(obj, scale, scale < .1 ? 3 : 2);
		}

		/// <summary>
		/// Doubles, floats and Size2 values are scaled. Numeric strings are scaled only when the
		/// scale differs from 1; anything else falls back to ToString.
		/// </summary>
		static string 	ToS(object value, double scale, int decimals)
		{
			if (value == null)
				return "";

			if (value is double d)
				return (d * scale).ToS(decimals);

			if (value is float f)
				return (f * scale).ToS(decimals);

			if (value is Size2 sz)
				return (sz * scale).ToS(decimals);

			if (value is string str && !scale.EQ(1) && double.TryParse(str, out double val))
				return (val * scale).ToS(decimals);

			return value.ToString();
		}

		/// <summary>
		/// For an enum key, the Semantics attribute on that enum member sets the scale, the value
		/// is formatted, and the key becomes its translated name with underscores removed. It
		/// returns true when three decimals were used. A key that is not an enum is left unchanged
		/// and false is returned.
		/// </summary>
		public static bool		ToUI(ref object key, ref object value)
		{
			if (key is Enum id)
			{
				var 	att = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<SemanticsAttribute>(key.GetType().GetMember(key.ToString())[0]);
				double	scale = GetScale(att?.Value ?? ESemantics.None);

				int		decimals = scale < .1 ? 3 : 2;

				value = ToS(value, scale, decimals);
				key = XLator.XL(id).Replace("_", "");

				return scale < .1;
			}

			return false;
		}

		/// <summary>
		/// Runs inline on the UI thread; from any other thread it blocks until the main window's
		/// dispatcher has run act.
		/// </summary>
		public static void			UIExec(System.Action act)
		{
			if (Thread.CurrentThread.ManagedThreadId == PX.UIThreadID)
				act();
			else
				PX.MainWin.Dispatcher.Invoke(act);
		}

		public static T				UIExec<T>(System.Func<T> fn)
		{
			if (Thread.CurrentThread.ManagedThreadId == PX.UIThreadID)
				return fn();

			return PX.MainWin.Dispatcher.Invoke(fn);
		}

		public static void			UIPost(System.Action act)
		{
			// Queues act without waiting; it does nothing while PX.MainWin is null.
			PX.MainWin?.Dispatcher.BeginInvoke(act);
		}

		/// <summary>
		/// f is in millimetres: 50.8 shows as 2 inches with three decimals and a " mark, or as 50.8
		/// mm with two decimals.
		/// </summary>
		public static string WithUnit(double f) =>
			Inch ? (f / 25.4).ToS(3) + "\"" : f.ToS(2) + "mm";

		public static event EventHandler KillInspectorsEvent;
		/// <summary>
		/// Clears selection, tooltip source and inspector display only if something was open. The
		/// event is raised every time, and the return value tells whether anything was closed.
		/// </summary>
		public static bool KillInspectors(object sender = null)
		{
			bool killed = GlobHost.IsOpen || Glob.ToolTipSrc != null;

			if (killed)
			{
				Glob.Select(null);
				Glob.ToolTipSrc = null;
				GlobHost.Display(null);
			}

			KillInspectorsEvent?.Invoke(sender, EventArgs.Empty);

			return killed;
		}

		/// <summary>
		/// Renders obj into images or figures of the given size. With Animate, the whole list is
		/// returned; otherwise the first item or null. A Document together with a CutMachine is
		/// drawn by stepping a cut simulation. A Layout or Part document, or a Flux.API.Part that
		/// has a drawing, is drawn once.
		/// </summary>
		static object	RenderContent(object obj, NPoint2 size, ERender options, object args)
		{
			if (obj == null)
				return null;

			int 		cx = size.X;
			int 		cy = size.Y;
			bool 		isimage = options.HasFlag(ERender.Image), animation = options.HasFlag(ERender.Animate);

			FlatDrawing			design		= null;
			FrameworkElement	visual		= null;

			List<Figure>		figures = null;
			List<BitmapSource>	images	= null;

			if (isimage)
				images	 = new List<BitmapSource>();
			else
				figures = new List<Figure>();

			object	Results()
			{
				IList	list = isimage ? (IList)images : figures;

				return animation ? list : list.OfType<object>().FirstOrDefault();
			}

			if (obj is Document doc)
			{
				if (args is CutMachine mac)
				{
					// Final skips the intermediate frames and renders only the end state.
					bool skipToEnd = options.HasFlag(ERender.Final);

					var	sim = new CutSim { Width = size.X, Height = size.Y };

					void	RenderOneFrame()
					{
						if (isimage)
							images.Add(sim.RenderImage());
						else
							figures.Add(sim.RenderFigure());
					}

					// A layout always uses its own machine, whatever machine was passed in args.
					if (doc is Layout lyt)
						mac = CutMachine.Get(lyt.MachineID);

					sim.Plug(doc, mac);
					sim.DrawToBuffer = true;

					sim.Arrange(new Rect(sim.Measure()));
					sim.Reset();

					if (!skipToEnd)
						RenderOneFrame();

					if (animation)
					{
						bool	nonEmpty = true;
						
						if (!skipToEnd)
						{
							nonEmpty = sim.Next(1);
							RenderOneFrame();
						}

						// Caps the number of rendered frames at about 60, or 10 for thumbnails.
						// For example, 600 frames as a thumbnail give a step of 60, and 40 frames
						// give a step of 1.
						int		frames		 = sim.FrameCount;
						int		maxRendered  = 60;

						if (options.HasFlag(ERender.Thumb))
							maxRendered = 10;

						int		frameSkip    = frames <= maxRendered ? 1 : frames/maxRendered;
								// int.MaxValue makes the single step jump straight to the end.
								frameSkip	 = skipToEnd ? int.MaxValue : frameSkip;

						while (nonEmpty)
						{
							nonEmpty = sim.Next(frameSkip);
							RenderOneFrame();
						}
					}
					else if (skipToEnd)
					{
						sim.Next(int.MaxValue);
						RenderOneFrame();
					}

					return Results();
				}

				if (doc is Layout lay)
					design = new LytDrawing(lay);
				else if (doc is Part pt)
					design = new PartDrawing(pt);
			}
			else if (obj is Flux.API.Part fxp && fxp.Dwg != null)
			{
				// The API part's drawing is saved into a memory stream and read back by
				// PartDrawing, whose size and background are set here.
				using (var stm = new MemoryStream())
				{
					fxp.Dwg.SaveMMF(stm);

					stm.Position = 0;

					design = new PartDrawing(stm)
					{
						Width = cx,
						Height = cy,
						Background = FBrush.ThumbnailBgrd
					};
				}
			}

			// Layouts and parts pass the requested size straight to RenderImage or RenderFigure.
			if (design != null)
			{
				if (isimage)
					images.Add(design.RenderImage(cx, cy));
				else
					figures.Add(design.RenderFigure(cx, cy));
			}
			else if (images.IsBlank() && figures.IsBlank())
			{
				if (visual == null)
					return null;

				visual.Arrange(new Rect(visual.Measure()));
				visual.UpdateLayout();
					
				var		rtb = new RenderTargetBitmap(cx, cy, 96, 96, PixelFormats.Default);

				Figure	CreateFigure()
				{
					int	stride = cx * 4;
					var	pxls = new byte[cy * stride];

					rtb.CopyPixels(pxls, stride, 0);

					return new Figure(Figure.EFmt.Gray, pxls, cx, cy, stride);
				}

				rtb.Render(visual);

				if (isimage)
					images.Add(rtb);
				else
					figures.Add(CreateFigure());
			}

			return Results();
		}
	}
}
