using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Flux;

/// <summary>
/// Dialog that edits the settings held in a sheaf: one row per public settable value (text,
/// number, yes/no or a choice), nested sheafs as titled groups. Values are written back only
/// when the dialog ends with its OK button.
/// </summary>
public class SheafEdit : Window
{
	/// <summary>Extra buttons a caller may ask for; none are defined beyond the plain dialog.</summary>
	[Flags]
	public enum ESpActions { None = 0 }

	/// <summary>The settings a static Run opens.</summary>
	public enum EPreset { AppConfig, MachineConfig, BoostEditBTech }

	readonly Sheaf mSheaf;
	readonly ISheafEditFilter mFilter;
	readonly bool mReadOnly;
	readonly List<Action> mApply = new();
	readonly StackPanel mRows = new() { Margin = new Thickness(8) };

	public SheafEdit(Sheaf sheaf, int caption, string title, ISheafEditFilter filter, ESpActions actions, bool readOnly)
	{
		mSheaf = sheaf;
		mFilter = filter;
		mReadOnly = readOnly;
		Title = title.IsBlank() ? caption.XL() : title;
		MinWidth = 400;
		MinHeight = 200;
		Width = 700;
		Height = 500;
		AddRows(sheaf, mRows, 0);
	}

	public Sheaf Sheaf => mSheaf;

	/// <summary>The rows of the editor, for hosting them in another window.</summary>
	public StackPanel Rows => mRows;

	/// <summary>Writes the edited values back (nothing for a read-only editor).</summary>
	public void ApplyEdits()
	{
		if (!mReadOnly) mApply.ForEach(a => a());
	}

	/// <summary>Shows the dialog; true when it ended with OK.</summary>
	public bool Run() => Run(129, 75) == 129;

	/// <summary>
	/// Shows the dialog with buttons captioned by the two text ids and returns the id of the button
	/// that closed it (closing the window otherwise counts as cancel).
	/// </summary>
	public int Run(int okId, int cancelId)
	{
		var ok = new Button { Content = okId.XL(), MinWidth = 80, Margin = new Thickness(4), IsDefault = true };
		var cancel = new Button { Content = cancelId.XL(), MinWidth = 80, Margin = new Thickness(4), IsCancel = true };
		ok.Click += (s, e) => { DialogResult = true; };
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		buttons.Children.Add(ok);
		buttons.Children.Add(cancel);
		var dock = new DockPanel();
		DockPanel.SetDock(buttons, Dock.Bottom);
		dock.Children.Add(buttons);
		dock.Children.Add(new ScrollViewer { Content = mRows });
		Content = dock;
		if (!BA.RunDialog(this)) return cancelId;
		ApplyEdits();
		return okId;
	}

	/// <summary>Opens the settings of a preset: the application's, a machine's or a part's bend technology.</summary>
	public static bool Run(EPreset preset, object target = null)
	{
		switch (preset)
		{
			case EPreset.AppConfig:
				return new SheafEdit(FX.Settings, 38, null, null, ESpActions.None, false).Run();
			case EPreset.MachineConfig:
				if (target is not Machine mac) return false;
				var ok = new SheafEdit(mac.FullSettings, 38, mac.ToString(), mac, ESpActions.None, false).Run();
				if (ok) mac.SaveSettings();
				return ok;
			case EPreset.BoostEditBTech:
				if (target is not Part part || part.BendTech == null) return false;
				return new SheafEdit(part.BendTech.Settings, 38, part.DisplayName, null, ESpActions.None, false).Run();
		}
		return false;
	}

	void AddRows(object obj, Panel panel, int depth)
	{
		if (obj == null || depth > 3) return;
		foreach (var pi in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
		{
			if (pi.GetIndexParameters().Length > 0 || !pi.CanRead) continue;
			var t = pi.PropertyType;
			if (typeof(Sheaf).IsAssignableFrom(t))
			{
				var inner = new StackPanel { Margin = new Thickness(4) };
				AddRows(pi.GetValue(obj), inner, depth + 1);
				if (inner.Children.Count > 0)
					panel.Children.Add(new GroupBox { Header = pi.Name, Content = inner });
				continue;
			}
			if (!pi.CanWrite || pi.GetSetMethod() == null) continue;
			if (!(t == typeof(string) || t == typeof(bool) || t.IsEnum || t.IsPrimitive || t == typeof(decimal))) continue;
			panel.Children.Add(MakeRow(obj, pi));
		}
	}

	FrameworkElement MakeRow(object obj, PropertyInfo pi)
	{
		var row = new DockPanel { Margin = new Thickness(2) };
		var label = new TextBlock { Text = pi.Name, Width = 240 };
		DockPanel.SetDock(label, Dock.Left);
		row.Children.Add(label);
		var t = pi.PropertyType;
		var value = pi.GetValue(obj);
		if (t == typeof(bool))
		{
			var cb = new CheckBox { IsChecked = (bool)value, IsEnabled = !mReadOnly };
			row.Children.Add(cb);
			mApply.Add(() => pi.SetValue(obj, cb.IsChecked == true));
		}
		else if (t.IsEnum)
		{
			var combo = new ComboBox { ItemsSource = Enum.GetValues(t), SelectedItem = value, IsEnabled = !mReadOnly };
			row.Children.Add(combo);
			mApply.Add(() => { if (combo.SelectedItem != null) pi.SetValue(obj, combo.SelectedItem); });
		}
		else
		{
			var box = new TextBox { Text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), IsReadOnly = mReadOnly };
			row.Children.Add(box);
			mApply.Add(() =>
			{
				// A value that does not parse for the property's type leaves the setting unchanged.
				try { pi.SetValue(obj, Convert.ChangeType(box.Text, t, System.Globalization.CultureInfo.InvariantCulture)); }
				catch (FormatException) { }
				catch (OverflowException) { }
			});
		}
		return row;
	}
}

/// <summary>
/// Dialog that edits the cutting conditions of the laser page a cut configuration uses; the
/// page's book is saved when the dialog ends with OK.
/// </summary>
public class LaserDBEditor : Window
{
	public LaserDBEditor(CutConfig config, bool modal)
	{
		var page = config.LaserPage;
		Title = page?.ToString() ?? config.FullMatrlDescription;
		Width = 700;
		Height = 500;
		var rows = new StackPanel { Margin = new Thickness(8) };
		var edits = new List<SheafEdit>();
		if (page != null)
		{
			foreach (var cond in page.Conds)
			{
				var edit = new SheafEdit(new LaserConditionSettings(cond, page), 6200, cond.Name, null, SheafEdit.ESpActions.None, false);
				edits.Add(edit);
				rows.Children.Add(new GroupBox { Header = cond.Name, Content = edit.Rows });
			}
		}
		var ok = new Button { Content = 129.XL(), MinWidth = 80, Margin = new Thickness(4), IsDefault = true };
		var cancel = new Button { Content = 75.XL(), MinWidth = 80, Margin = new Thickness(4), IsCancel = true };
		ok.Click += (s, e) => { DialogResult = true; };
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		buttons.Children.Add(ok);
		buttons.Children.Add(cancel);
		var dock = new DockPanel();
		DockPanel.SetDock(buttons, Dock.Bottom);
		dock.Children.Add(buttons);
		dock.Children.Add(new ScrollViewer { Content = rows });
		Content = dock;
		Closed += (s, e) =>
		{
			if (DialogResult != true) return;
			edits.ForEach(a => a.ApplyEdits());
			page?.Owner?.Save();
		};
	}
}
