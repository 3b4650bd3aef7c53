using Dradetor.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dradetor;

/// <summary>
/// Show the list of available misc fields from a file
/// and let the user pick one.
/// </summary>
public class MiscFieldPickerDlg : PXWindow
{
	private string mField;
	public IList<object> List;

	// cache the misc field values and the last file read
	static Dictionary<string, string> sCache;
	static string sFile;

	/// <summary>
	/// Initialize the window synchronously, then show
	/// the list of available misc fields in a selected file once loaded
	/// </summary>
	/// <param name="field">Prior selected field name</param>
	public MiscFieldPickerDlg(Str field)
	{
		Height = 400;
		SizeToContent = SizeToContent.Width;
		List = new List<object>();
		// A null field gives an empty name in the title.
		string f = field.IsNull() ? "" : XLator.XL(field);
		Init(XLator.XL(Str.Pick_a_column_from_the, f), EFlag.NoSave | EFlag.NoMaxButton | EFlag.CenterOnScreen);

		// need to wait until after the window is loaded to do anything
		Loaded += (a, b) => Init();
	}

	/// <summary>
	/// Null becomes an empty string and whitespace is trimmed, so the getter stays non-null once
	/// set.
	/// </summary>
	public string FieldName { get => mField; set => mField = (value ?? "").Trim(); }

	private void Init()
	{
		Panel.SetMargin(8, 2);

		StackPanel rightPanel = new StackPanel()
		{
			Orientation = Orientation.Vertical
		}.Set(HorizontalAlignment.Right).Set(VerticalAlignment.Top)
			.SetMargin(4, 0);
		Border bord = new();
		bord.Child = rightPanel;
		Panel.Add(bord, Dock.Right);

		DockPanel box = new DockPanel();
		Panel.Add(box, Dock.Right);

		var textPanel = new DockPanel { LastChildFill = true }
			.Set(VerticalAlignment.Top).SetMargin(4, 0);

		Label file = new Label { Content = XLator.XL(Str.File_) + ": " }
			.SetMargin(0, 2, 2, 2).ZeroPadding();
		textPanel.Add(file, Dock.Left);
		var textFile = new TextBox
		{
			Background = FBrush.CtrlBgrd,
			TabIndex = 2,
			MinWidth = 180,
		}.Set(VerticalAlignment.Center).SetMargin(2, 2, 0, 2);
		file.Target = textFile;
		textPanel.Add(textFile, Dock.Left);

		Button btnBrowse = UI.MakeButton(EGTag.BrowseFile).SetMargin(2)
			.SetWidth(80);
		textPanel.Add(btnBrowse, Dock.Right);

		btnBrowse.TabIndex = 1;
		box.Add(textPanel, Dock.Top);

		var panList = new StackPanel { Orientation = Orientation.Horizontal }
			.SetMargin(2);
		box.Add(panList, Dock.Bottom);

		// the field list
		var fieldList = new ListBox
		{
			Background = FBrush.CtrlBgrd,
			ItemsSource = List,
		}.SetBorder(0).SetMargin(4);
		box.Add(fieldList, Dock.Top);

		rightPanel.Loaded += (a, b) => btnBrowse.Focus();

		// populate with the last known file
		textFile.Text = sFile;

		LoadFields();

		// handlers

		fieldList.SelectionChanged += (a, b) =>
		{
			// Each list item is a rendered element whose Tag holds the raw key, so the key is read
			// from Tag rather than from the display text.
			FieldName = (fieldList.SelectedItem as FrameworkElement)?.Tag?.ToString() ?? "";
		};

		textFile.TextChanged += (a,b) =>
		{
			// Every edit rereads the file and replaces the shared cache, even while a path is
			// still being typed.
			sCache = PEngine.LoadMiscProps(sFile = textFile.Text);
			LoadFields();
		};

		btnBrowse.Click += (a,b) =>
		{
			List<string> files = UI.SelectFiles(ESelectFile.TXT | ESelectFile.CSV,
				false);
			if (files.IsBlank())
				return;
			textFile.Text = files[0];
		};
	}

	// sort and refresh the fields picker.

	private void LoadFields()
	{
		List.Clear();
		if (sCache == null)
			return;
		// Fields are sorted by key; each row shows the key in italics followed by its value.
		List.AddRange(sCache.OrderBy(x => x.Key).Select(x =>
		{
			FrameworkElement fe = Markdown.Render("*" + x.Key + "*   " + x.Value);
			fe.Tag = x.Key;
			return fe;
		}));

		List.RefreshView();
	}

	/// <summary>
	/// Select a misc field. Parse a text file for misc fields, let
	/// the user choose one, then return it.
	/// </summary>
	/// <returns>Misc field name</returns>
	public static string Pick(Str fname = Str.Nil)
	{
		var dlg = new MiscFieldPickerDlg(fname);
		PX.RunDialog(dlg);
		// Null signals cancel; otherwise the possibly empty chosen name is returned.
		return dlg.Cancelled ? null : dlg.FieldName;
	}

	private void OnRefresh(object sender, RoutedEventArgs e)
	{
		Init();
	}
}
