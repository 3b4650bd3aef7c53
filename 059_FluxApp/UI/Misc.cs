using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Flux.UI
{
	/// <summary>Shows the wait cursor while it lasts.</summary>
	public sealed class Hourglass : IDisposable
	{
		readonly Cursor mOld;

		public Hourglass()
		{
			mOld = Mouse.OverrideCursor;
			Mouse.OverrideCursor = Cursors.Wait;
		}

		public void Dispose() => Mouse.OverrideCursor = mOld;
	}

	/// <summary>The brushes of the Flux look.</summary>
	public static class FBrush
	{
		public static readonly Brush CtrlBgrd = Frozen(Color.FromRgb(240, 240, 244));
		public static readonly Brush CtrlErrBgrd = Frozen(Color.FromRgb(255, 200, 200));
		public static readonly Brush DlgBgrd = Frozen(Color.FromRgb(250, 250, 252));
		public static readonly Brush DlgBorder = Frozen(Color.FromRgb(160, 160, 170));
		public static readonly Brush GroupDivBgrd = Frozen(Color.FromRgb(220, 220, 228));
		public static readonly Brush GroupDivText = Frozen(Color.FromRgb(60, 60, 70));
		public static readonly Brush TranslucentBgrd = Frozen(Color.FromArgb(160, 255, 255, 255));

		static Brush Frozen(Color c)
		{
			var b = new SolidColorBrush(c);
			b.Freeze();
			return b;
		}
	}

	/// <summary>Captions of the window buttons.</summary>
	public static class Str
	{
		public const string Close = "Close";
		public const string Minimize = "Minimize";
		public const string Restore = "Restore";
	}

	/// <summary>Durations of UI animations, in seconds.</summary>
	public static class AnimationTime
	{
		public const double Long = 0.5;
		public const double XLong = 1.0;
	}

	/// <summary>Thumbnails of files in the open dialogs.</summary>
	public static class OpenFileThumbnails
	{
		/// <summary>Show a thumbnail of a Flux part in the border, if the file is one.</summary>
		public static void Render(Border border, string file)
		{
			border.Child = null;
			if (!file.EndsWithIC(".fx") || !file.IsFile())
				return;
			try
			{
				var part = FX.LoadPart(file);
				var fig = part?.MakeThumbnail(Geo.P2N(128, 128), Color32.Transparent);
				if (fig != null)
					border.Child = new Image { Source = fig.ToBitmapSource(), Stretch = Stretch.Uniform };
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>One line of a tooltip: a name and its value.</summary>
	public class GInfo : GElement
	{
		public string Value { get; }

		public GInfo(string name, string value) : base(name)
		{
			Value = value;
		}
	}

	/// <summary>A tooltip that lists name/value lines.</summary>
	public class TooltipPanel : StackPanel
	{
		public TooltipPanel(IEnumerable<GElement> lines)
		{
			foreach (var g in lines)
				Children.Add(new TextBlock { Text = g is GInfo gi && gi.Value != null ? $"{g.Name}: {gi.Value}" : g.Name });
		}
	}
}
