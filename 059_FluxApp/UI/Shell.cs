using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Flux.UI
{
	/// <summary>
	/// The document tab strip of the main window: one tab per open editor, the selected tab is the
	/// active document. Watchers hear SelectedIndex when the selection changes.
	/// </summary>
	public class DocumentTab : TabControl, INotifyPropChanged
	{
		public static DocumentTab It { get; private set; }

		/// <summary>The product caption shown beside the tabs.</summary>
		public static string Title
		{
			get => sTitle;
			set { sTitle = value; if (It?.mCaption != null) It.mCaption.Text = value; }
		}
		static string sTitle;

		readonly AList<IFluxDocEditor> mEditors;
		readonly TextBlock mCaption;
		readonly Action mOnLogo;
		PropChangedHandler mPCHandler;

		/// <summary>When set, selection changes are not reported to watchers.</summary>
		public bool MuteNotifications { get; set; }

		public DocumentTab(string title, string logoKey, AList<IFluxDocEditor> editors, Action onLogo)
		{
			It = this;
			sTitle = title;
			mEditors = editors;
			mOnLogo = onLogo;
			mCaption = new TextBlock { Text = title, Margin = new Thickness(8, 2, 8, 2) };
			Tag = logoKey;
			// The tabs follow the editor list at once, so a new editor's tab can be selected right after it is added.
			editors.Modified += _ => Refresh();
			SelectionChanged += (s, e) =>
			{
				if (e.OriginalSource == this && !MuteNotifications)
					PFire(EProp.SelectedIndex);
			};
		}

		/// <summary>All open editors, in tab order.</summary>
		public IEnumerable<IFluxDocEditor> AllEditors => mEditors;

		/// <summary>The document of the selected tab; setting it selects the tab of that editor.</summary>
		public object SelectedDoc
		{
			get => SelectedIndex >= 0 && SelectedIndex < mEditors.Count ? mEditors[SelectedIndex] : null;
			set
			{
				int i = mEditors.IndexOf(value as IFluxDocEditor);
				if (i >= 0)
					SelectedIndex = i;
			}
		}

		/// <summary>Rebuild the tabs from the editor list.</summary>
		public void Refresh()
		{
			int sel = SelectedIndex;
			bool mute = MuteNotifications;
			MuteNotifications = true;
			Items.Clear();
			foreach (var ed in mEditors)
				Items.Add(new TabItem { Header = ed.DocName, ToolTip = ed.DocDescription, Tag = ed });
			SelectedIndex = Math.Min(sel, Items.Count - 1);
			MuteNotifications = mute;
		}

		/// <summary>The bend tool library changed: editors showing tools redraw.</summary>
		public void BendToolsChanged()
		{
			foreach (var ed in mEditors)
				ed.PFire(EProp.DocProps);
		}

		public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
		public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
		public void PFire(EProp prop) => mPCHandler?.Invoke(this, prop);
	}

	/// <summary>Base of the floating bars that keep their place relative to the main window.</summary>
	public abstract class FloatBar : Window
	{
		protected FloatBar()
		{
			WindowStyle = WindowStyle.None;
			ShowInTaskbar = false;
			ResizeMode = ResizeMode.NoResize;
			SizeToContent = SizeToContent.WidthAndHeight;
			Owner = BA.MainWin;
		}

		/// <summary>Place the bar at its corner of the main window.</summary>
		public virtual void SetWindowPos()
		{
			var mw = BA.MainWin;
			if (mw == null)
				return;
			Left = mw.Left + 8;
			Top = mw.Top + 40;
		}
	}

	/// <summary>The command bar: the commands of the current document as buttons.</summary>
	public class CmdBar : FloatBar
	{
		public static CmdBar It { get; private set; }

		/// <summary>The database commands offered under Edit > Database.</summary>
		public static EGTag[] DBCmds { get; private set; } = Array.Empty<EGTag>();

		readonly StackPanel mPanel = new StackPanel();

		public bool NeedLabels { get; set; }

		/// <summary>The command shown as running.</summary>
		public object SelectedCmd { get; set; }

		public CmdBar()
		{
			It = this;
			Content = mPanel;
		}

		/// <summary>Offer the database commands the licence allows.</summary>
		public static void SetDefaultCmds()
		{
			var list = new List<EGTag>();
			if (Permit.Bend)
				list.AddRange(new[] { EGTag.BTools, EGTag.BendMachine, EGTag.BGripper, EGTag.UserBendDB });
			list.Add(EGTag.Material);
			if (Permit.Laser)
				list.Add(EGTag.MiniLaserForming);
			DBCmds = list.ToArray();
		}

		public override void SetWindowPos()
		{
			var mw = BA.MainWin;
			if (mw == null)
				return;
			Left = mw.Left + 4;
			Top = mw.Top + 64;
		}
	}

	/// <summary>Marks a command as running on the command bar while it lasts.</summary>
	public sealed class CmdBarMode : IDisposable
	{
		readonly object mOld;

		public CmdBarMode(object cmd)
		{
			mOld = CmdBar.It?.SelectedCmd;
			if (CmdBar.It != null)
				CmdBar.It.SelectedCmd = cmd;
		}

		public void Dispose()
		{
			if (CmdBar.It != null)
				CmdBar.It.SelectedCmd = mOld;
		}
	}

	/// <summary>The product logo in the window's top-left corner.</summary>
	public class FluxLogo : FloatBar
	{
		public Image Img { get; } = new Image { Stretch = Stretch.Uniform };

		public ImageSource Source { get => Img.Source; set => Img.Source = value; }

		public FluxLogo()
		{
			Background = Brushes.Transparent;
			AllowsTransparency = true;
			Content = Img;
		}
	}

	/// <summary>The job bar of nesting jobs.</summary>
	public class JobBar : FloatBar
	{
		public static JobBar It { get; private set; }

		/// <summary>The job whose parts the bar shows.</summary>
		public NestJob Job { get; set; }

		readonly ListBox mParts = new ListBox();

		public JobBar()
		{
			It = this;
			Content = mParts;
		}

		public static new void SetWindowPos() => ((FloatBar)It)?.SetWindowPos();

		/// <summary>Add part files to the job (select: select them in the bar).</summary>
		public void AddParts(IEnumerable<string> files, bool select)
		{
			foreach (var f in files)
			{
				mParts.Items.Add(f);
				if (select)
					mParts.SelectedItems.Add(f);
			}
		}

		public void UpdateInfoTab()
		{
			mParts.Items.Refresh();
		}
	}

	/// <summary>The mode bar of the current editor.</summary>
	public class ModeBar : FloatBar
	{
		public static ModeBar It { get; private set; }

		public ModeBar() { It = this; }
	}

	/// <summary>The navigator of bend steps.</summary>
	public class Navigator : FloatBar
	{
		static Navigator sIt;

		public static new void SetWindowPos() => ((FloatBar)sIt)?.SetWindowPos();
	}

	/// <summary>The navigator of cut jobs.</summary>
	public class CutNavigator : FloatBar
	{
		static CutNavigator sIt;

		public static new void SetWindowPos() => ((FloatBar)sIt)?.SetWindowPos();
	}

	/// <summary>The host of the floating property editors.</summary>
	public class GlobHost : FloatBar
	{
		public static GlobHost It { get; private set; }

		public GlobHost() { It = this; }

		public static new void SetWindowPos() => ((FloatBar)It)?.SetWindowPos();
	}

	/// <summary>The tool tray of the current document.</summary>
	public static class ToolTray
	{
		static bool sMinimized;

		public static void Init(bool minimized) => sMinimized = minimized;

		public static void Update()
		{
		}
	}

	/// <summary>
	/// The message console: engine output printed in the main window, with a history that can be
	/// dumped.
	/// </summary>
	public static class MConsole
	{
		static readonly List<string> sHistory = new List<string>();

		public static bool IsHistoryEmpty
		{
			get { lock (sHistory) return sHistory.Count == 0; }
		}

		/// <summary>Print a message of the given severity.</summary>
		public static void Print(EOut sev, string msg, object[] args)
		{
			string text = args == null || args.Length == 0 ? msg : string.Format(msg, args);
			lock (sHistory)
				sHistory.Add($"{sev}: {text}");
		}

		/// <summary>Write the history, oldest first, to a text file.</summary>
		public static void DumpHistory(string file)
		{
			lock (sHistory)
				System.IO.File.WriteAllLines(file, sHistory);
		}

		public static void SetWindowPos()
		{
		}
	}
}
