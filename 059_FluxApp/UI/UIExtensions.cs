using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Effects;

namespace Flux.UI
{
	/// <summary>Extension methods of the Flux windows and controls.</summary>
	public static class UIExtensions
	{
		/// <summary>Translate captions of named controls ("name|string id|name|string id...").</summary>
		public static void TranslateCtrls(this FrameworkElement root, string table) => ALib.TranslateCtrls(root, table);

		/// <summary>Set up a window of the application according to its flags.</summary>
		public static void InitWindow(this Window win, FXWindow.EFlag flags) => ALib.InitWindow(win, flags);

		/// <summary>Place a window at an offset from the main window's top-left corner (from the screen's when there is none).</summary>
		public static void SetWindowPositionFromTopLeft(this Window win, double left, double top)
		{
			var mw = BA.MainWin;
			win.WindowStartupLocation = WindowStartupLocation.Manual;
			win.Left = (mw != null && mw != win && mw.IsLoaded ? mw.Left : 0) + left;
			win.Top = (mw != null && mw != win && mw.IsLoaded ? mw.Top : 0) + top;
		}

		/// <summary>A length in millimetres, shown in the display unit with its name.</summary>
		public static string WithUnit(this double mm, int decimals) => (mm * UI.UnitScale).ToString("F" + decimals) + " " + UI.UnitName;

		/// <summary>Set a tooltip: a string id or any content.</summary>
		public static T SetTooltip<T>(this T elem, object tip) where T : FrameworkElement
		{
			elem.ToolTip = tip is int id ? id.XL() : tip;
			return elem;
		}

		/// <summary>Run an action on a value.</summary>
		public static void Let<T>(this T obj, Action<T> action) => action(obj);

		/// <summary>The value of a field (as generated for x:Name) of an object.</summary>
		public static object GetField(this object obj, string name) =>
			obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(obj)
			?? (obj as FrameworkElement)?.FindName(name);
		public static T GetField<T>(this object obj, string name) => (T)GetField(obj, name);

		/// <summary>Put a control in the value column (1) of a label/value grid row.</summary>
		public static System.Windows.Controls.Grid Add(this System.Windows.Controls.Grid grid, UIElement elem, int row) => grid.Add(elem, row, 1);

		/// <summary>Show a dialog modally; true when accepted.</summary>
		public static bool RunDialog(this Window dlg) => BA.RunDialog(dlg);
	}

	/// <summary>Blurs a window while it lasts (for the modal steps run over it).</summary>
	public sealed class Blurrer : IDisposable
	{
		readonly UIElement mElem;
		readonly Effect mOld;

		public Blurrer(UIElement elem, double radius)
		{
			mElem = elem;
			mOld = elem.Effect;
			elem.Effect = new BlurEffect { Radius = radius };
		}

		public void Dispose() => mElem.Effect = mOld;
	}
}
