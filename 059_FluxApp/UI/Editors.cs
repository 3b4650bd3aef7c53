using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Flux.UI
{
	/// <summary>Texts of the cut (laser) part of the UI.</summary>
	public static class CutUILib
	{
		/// <summary>
		/// A laser page as a list entry: its name, and in grey what differs from the requested
		/// thickness, film and treatment; pages used by the preset are shown bold.
		/// </summary>
		public static FrameworkElement MakeComparativeTextControl(LaserDBPage page, double thk, Sheaf.EFilm film, Sheaf.ETreatment treat, int preset)
		{
			var tb = new TextBlock();
			tb.Inlines.Add(new System.Windows.Documents.Run(page.PageName));
			var diffs = new List<string>();
			if (Math.Abs(page.Thickness - thk) > 0.001)
				diffs.Add($"{page.Thickness:0.##}");
			if (page.Film != film)
				diffs.Add(page.Film.XL());
			if (page.SurfaceTreatment != treat)
				diffs.Add(page.SurfaceTreatment.XL());
			if (diffs.Count > 0)
				tb.Inlines.Add(new System.Windows.Documents.Run(" (" + string.Join(", ", diffs) + ")") { Foreground = Brushes.Gray });
			return tb;
		}
	}

	/// <summary>The window of a tube/sheet optimisation batch: the parts of the batch and those skipped.</summary>
	public class TSOBatchDlg : Window
	{
		static readonly List<TSOBatchDlg> sOpen = new List<TSOBatchDlg>();

		public TSOBatch Batch { get; }

		TSOBatchDlg(TSOBatch batch)
		{
			Batch = batch;
			Title = batch.Filename ?? "TSO";
			Width = 480;
			Height = 400;
			var list = new ListBox();
			foreach (var d in batch.Data)
				list.Items.Add(d.Part.Info.FileName);
			foreach (var d in batch.SkippedData)
				list.Items.Add(new TextBlock { Text = d.Part.Info.FileName, Foreground = Brushes.Gray });
			Content = list;
			ALib.InitWindow(this, FXWindow.EFlag.NONE);
			Closed += (s, e) => sOpen.Remove(this);
		}

		/// <summary>Show the window of a batch.</summary>
		public static void Run(TSOBatch batch)
		{
			var dlg = new TSOBatchDlg(batch);
			sOpen.Add(dlg);
			dlg.Show();
		}

		/// <summary>Close all batch windows.</summary>
		public static void Shutdown()
		{
			foreach (var dlg in sOpen.ToList())
				dlg.Close();
		}
	}
}

namespace Flux.App
{
	/// <summary>Caption of the nesting job dialog (named in Flux.App, where Flux.NC is the engine's NC namespace).</summary>
	public enum NC { New, Edit }
}

namespace Flux.UI
{
	/// <summary>
	/// A document open in a tab of the main window: its name, whether it was changed, saving it to
	/// its file. The engine's save of the document kind is passed in.
	/// </summary>
	public abstract class DocEditor : IFluxDocEditor
	{
		PropChangedHandler mPCHandler;
		string mSkin;

		protected DocEditor(object doc, string name)
		{
			Doc = doc;
			DocName = name;
		}

		public object Doc { get; }
		public string DocName { get; set; }
		public virtual string DocDescription => DocName;
		public virtual string DocIcon => "document";
		public virtual IList<string> DocSkins => Array.Empty<string>();
		public string DocSkin { get => mSkin; set { mSkin = value; PFire(EProp.EditorSkin); } }
		public virtual bool Diagnostic => false;
		public bool Modified { get; protected set; }
		public virtual EUnit Unit => FX.DefaultUnit;

		public virtual void Activate(bool active) { }
		public virtual void Closed() { }
		public virtual bool Closing() => true;
		public virtual void EditProps(int idx) { }
		public virtual void StopDiagnostic() { }
		public virtual void Switch(int n) { }

		/// <summary>Write the document to its file; false when it has none or the save failed.</summary>
		public abstract bool Save();

		public virtual string SaveAs() => Save() ? DocName : null;

		/// <summary>Fit the document into the view.</summary>
		public virtual void ZoomExtents() => PFire(EProp.Viewpoint);

		public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
		public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
		public void PFire(EProp prop) => mPCHandler?.Invoke(this, prop);
	}

	/// <summary>The editor of a nested layout.</summary>
	public class LayEditor : DocEditor
	{
		public Layout Layout { get; }

		public LayEditor(Layout layout) : base(layout, System.IO.Path.GetFileName(layout.Filename ?? "Layout"))
		{
			Layout = layout;
		}

		public override bool Save() => Layout.SaveFX(ESaveFX.Default);
	}

	/// <summary>The editor of a KB40 pallet; the active one is Current.</summary>
	public class KB40Editor : DocEditor
	{
		public static KB40Editor Current { get; private set; }

		public KB40Pallet Pallet { get; }

		public KB40Editor(KB40Pallet pallet) : base(pallet, System.IO.Path.GetFileName(pallet.File ?? "KB40"))
		{
			Pallet = pallet;
		}

		public override void Activate(bool active)
		{
			if (active) Current = this;
			else if (Current == this) Current = null;
		}

		public override bool Save()
		{
			if (Pallet.File.IsBlank())
				return false;
			Pallet.Save();
			return true;
		}
	}
}

namespace Flux.UI
{
	/// <summary>The floor components (furniture, storage) of the robot bend cell.</summary>
	public static class BFloorComponentGlob
	{
		/// <summary>Pick model files and import each as a floor component of the cell library.</summary>
		public static void ImportFurniture()
		{
			if (!FX.GetOpenFilenames(BA.MainWin, FileDialog.EPath.Furniture, out string[] files))
				return;
			using (new Hourglass())
				foreach (string file in files)
				{
					if (BFurniture.Import(file) == null)
						FX.Out(EOut.Error, "{0} could not be imported", file);
				}
			Hub.ConfigChanged();
		}
	}
}
