using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Flux.UI
{
	/// <summary>
	/// Application-level functions: window set-up, caption translation, the recent-file list, opening
	/// files into editors and running the engine's dialogs.
	/// </summary>
	[PStatic]
	public static class ALib
	{
		/// <summary>Recent files, newest first (kept from one run to the next).</summary>
		[PStatic] static List<string> sRecent = new List<string>();

		const int cMaxRecent = 10;

		static MenuItem sRecentMenu;
		static Separator sRecentSep;

		/// <summary>The most recently opened file, or null.</summary>
		public static string RecentFile => sRecent.FirstOrDefault();

		/// <summary>Make a window the main window and list the recent files after the separator.</summary>
		public static void SetMainWindow(Window win, Separator mruSep)
		{
			BA.MainWin = win;
			sRecentSep = mruSep;
			sRecentMenu = mruSep?.Parent as MenuItem;
			FillRecent();
		}

		/// <summary>Put a file at the top of the recent-file list.</summary>
		public static void AddRecentFile(string file)
		{
			sRecent.RemoveAll(a => string.Equals(a, file, StringComparison.OrdinalIgnoreCase));
			sRecent.Insert(0, file);
			if (sRecent.Count > cMaxRecent)
				sRecent.RemoveRange(cMaxRecent, sRecent.Count - cMaxRecent);
			FillRecent();
		}

		static void FillRecent()
		{
			if (sRecentMenu == null)
				return;
			int i = sRecentMenu.Items.IndexOf(sRecentSep);
			while (sRecentMenu.Items.Count > i + 1)
				sRecentMenu.Items.RemoveAt(i + 1);
			foreach (string file in sRecent)
			{
				var mi = new MenuItem { Header = file };
				mi.Click += (s, e) => OpenForEditing(file, file.IsFile());
				sRecentMenu.Items.Add(mi);
			}
		}

		/// <summary>Set up a window of the application according to its flags.</summary>
		public static void InitWindow(Window win, FXWindow.EFlag flags = FXWindow.EFlag.Dialog)
		{
			if (win.Owner == null && BA.MainWin != null && BA.MainWin != win && BA.MainWin.IsLoaded)
				win.Owner = BA.MainWin;
			win.WindowStartupLocation = win.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
			win.ShowInTaskbar = false;
			if ((flags & (FXWindow.EFlag.NoResize | FXWindow.EFlag.FixedSize | FXWindow.EFlag.FixedFrame)) != 0)
				win.ResizeMode = ResizeMode.NoResize;
			else if ((flags & FXWindow.EFlag.NoMinMax) == FXWindow.EFlag.NoMinMax || flags.HasFlag(FXWindow.EFlag.NoMinBox))
				win.ResizeMode = ResizeMode.CanResize;
			if ((flags & (FXWindow.EFlag.SizeTo | FXWindow.EFlag.FixedSize | FXWindow.EFlag.FixedFrame | FXWindow.EFlag.DialogOnly)) != 0)
				win.SizeToContent = SizeToContent.WidthAndHeight;
			if (flags.HasFlag(FXWindow.EFlag.TopMost))
				win.Topmost = true;
			if (flags.HasFlag(FXWindow.EFlag.FixedFrame))
				win.WindowStyle = WindowStyle.None;
			if (!flags.HasFlag(FXWindow.EFlag.IgnoreEscape))
				win.PreviewKeyDown += (s, e) =>
				{
					if (e.Key == Key.Escape)
					{
						e.Handled = true;
						win.Close();
					}
				};
		}

		/// <summary>Set up a window whose caption is a string id.</summary>
		public static void InitWindow(Window win, int idCaption)
		{
			win.Title = idCaption.XL();
			InitWindow(win, FXWindow.EFlag.Dialog);
		}

		/// <summary>Set up a window whose caption is a named value (e.g. NC.New).</summary>
		public static void InitWindow(Window win, Enum caption)
		{
			win.Title = caption.XL();
			InitWindow(win, FXWindow.EFlag.Dialog);
		}

		/// <summary>
		/// Translate the captions of a window's controls: the table holds pairs "name|string id"
		/// separated by '|'.
		/// </summary>
		public static void TranslateCtrls(FrameworkElement root, string table)
		{
			string[] parts = table.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i + 1 < parts.Length; i += 2)
			{
				string name = parts[i].Trim();
				if (!int.TryParse(parts[i + 1].Trim(), out int id))
					continue;
				object ctrl = name == "cCaption" && root is Window && root.FindName(name) == null ? root : root.FindName(name);
				SetCaption(ctrl, id.XL());
			}
		}

		/// <summary>Set the visible caption of a control, whatever kind it is.</summary>
		public static void SetCaption(object ctrl, string text)
		{
			switch (ctrl)
			{
				case Window w: w.Title = text; break;
				case TextBlock tb: tb.Text = text; break;
				case TextBox tx: tx.Text = text; break;
				case HeaderedItemsControl hi: hi.Header = text; break;
				case HeaderedContentControl hc: hc.Header = text; break;
				case ContentControl cc: cc.Content = text; break;
			}
		}

		/// <summary>Open a document for editing; false when it could not be opened.</summary>
		public static bool OpenForEditing(string file, bool isFile, List<Part> parts = null)
		{
			if (!isFile)
				return false;
			object doc = Load(file);
			if (doc == null)
				return false;
			if (doc is Part part && parts != null)
				parts.Add(part);
			AddRecentFile(file);
			Hub.Edit(doc);
			return true;
		}

		/// <summary>Open a new document object for editing.</summary>
		public static void OpenForEditing(object doc) => Hub.Edit(doc);

		/// <summary>Load a file as the engine document its type stands for.</summary>
		public static object Load(string file)
		{
			string ext = Path.GetExtension(file).ToLowerInvariant();
			switch (ext)
			{
				case ".fx":
					return FX.LoadPart(file);
				case ".fxjob":
					return NestJob.LoadFX(file);
				case ".fxreport":
					return Report.Load(file);
				case ".dxf":
				case ".geo":
				case ".geox":
				case ".pdg":
					return FX.LoadDrawing(file);
				default:
					return FX.LoadModel(file);
			}
		}

		/// <summary>Run the engine dialog of the given kind.</summary>
		public static void RunDialog(EDlg dlg, object arg)
		{
			switch (dlg)
			{
				case EDlg.BRecompute: App.BRecomputeDlg.Run(arg as Part); break;
				case EDlg.BReplaceTool: App.BReplaceToolDlg.Run(arg as Part); break;
				case EDlg.MachineDB: App.MachineDBDlg.Run(arg as string); break;
				case EDlg.MaterialDB: App.MatlEditor.Run(arg as Material); break;
				case EDlg.GarnishDB: App.FormsDlg.Run(arg); break;
				case EDlg.CustomBendDB: App.UserBendDBDlg.Run(); break;
				case EDlg.BTools: App.BToolsDlg.Run(arg as BendMount); break;
				case EDlg.GripperDB: App.BGrippersDlg.Run(arg as BGripper); break;
				case EDlg.NestJob: BA.RunDialog(new App.NewJobDlg(arg as NestJob)); break;
				case EDlg.CupImport: App.BCupImportDlg.Run(); break;
				default: FX.Out(EOut.Warning, "{0} is not available", dlg); break;
			}
		}
	}
}
