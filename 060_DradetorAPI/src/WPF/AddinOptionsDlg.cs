/*
 * Shows a resizable options window for a CAD add-in. A tree on the left switches between three
 * pages: material mapping, custom field mapping, and miscellaneous settings. The static Run method
 * puts the add-in name and the two lists it is given into static fields before building the
 * window, because the page builders read them. Each page edits its own copy of a part of Settings
 * and assigns it back when the window closes, unless the dialog was cancelled. Run then calls
 * Settings.Save after RunDialog returns, again only when the dialog was not cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dradetor.API.CAD;
using static Dradetor.API.CAD.Addin;
using Dradetor.Controls;

namespace Dradetor.API.WPF
{
  /// <summary>
  /// Options window whose constructor is private, so it is only reached through Run. All three
  /// pages are built in the constructor, and each one registers its own close handler on this
  /// window.
  /// </summary>
  public class AddinOptionsDlg : PXWindow
  {
    #region Public methods

    /// <summary>
    /// Shows the add-in options and saves the settings unless cancelled
    /// </summary>
    /// <param name="addinName">Add-in name for display purposes</param>
    /// <param name="materialsDB">Materials known to the CAD program</param>
    /// <param name="customPropsDB">Custom properties known to the CAD program</param>
    public static void Run(string addinName, List<string> materialsDB, List<string> customPropsDB)
    {
      // The static state has to be filled before the constructor runs, because the page builders
      // read AddinName and settingsPair while they build their controls.
      AddinName = addinName;
      // Clear drops any keys left over from an earlier call. The two keys are then set again with
      // the lists passed in.
      settingsPair.Clear();
      settingsPair[MatlMapKey] = materialsDB;
      settingsPair[CustomFldKey] = customPropsDB;

      var dlg = new AddinOptionsDlg();
      PX.RunDialog(dlg);
      // A failure in Save is appended to a text file only when the temp folder exists. Otherwise
      // the exception is swallowed and Run returns normally.
      try
      {
        if (!dlg.Cancelled)
          Settings.Save();
      }
      catch (System.Exception ex)
      {
        if (Directory.Exists(@"C:\Temp"))
          File.AppendAllText(@"C:\Temp\swerrors.txt", ex.Message);
      }
    }

    #endregion

    #region <<< Private members

    /// <summary>
    /// The page now shown in Panel. It must be removed from Panel before another page is added in
    /// its place.
    /// </summary>
    private UserControl lastSelectedUserControl;
    /// <summary>
    /// Cached pages, built once in the constructor and reused when their tree item is selected
    /// again.
    /// </summary>
    private UserControl UIMatlMap;
    private UserControl UICustomFldMap;
    private UserControl UIMiscSettings;

    // -----------------------------------------------------------------
    // these items forward to the global app. settings
    // -----------------------------------------------------------------
    /// <summary>
    /// Addin name for display purposes
    /// </summary>
    private static string AddinName
    {
      get { return mAddinName; }
      set { mAddinName = value; }
    }
    private static string mAddinName;

    /// <summary>
    /// Reads It.Settings on each access. The pages copy from it when they are built and write back
    /// to it on close.
    /// </summary>
    private static AppSettings Settings
    {
      get { return It.Settings; }
    }

    /// <summary>
    /// Static and shared by every dialog instance. It holds the CAD material list under MatlMapKey
    /// and the custom property list under CustomFldKey.
    /// </summary>
    private static Dictionary<string, List<string>> settingsPair =
      new Dictionary<string, List<string>>();

    private const string MatlMapKey = "MatlMap";
    private const string CustomFldKey = "CustomFldMap";
    /// <summary>
    /// Also used as the Tag of the settings tree item, so the selection switch can match it as a
    /// case label.
    /// </summary>
    private const string MiscSettingsKey = "MiscSettings";

    #endregion

    #region <<< Constructor and initialization

    /// <summary>
    /// Builds the options tree and the initial page
    /// </summary>
    private AddinOptionsDlg()
    {
      Init(XLator.XL(Str.Options),
           EFlag.OK | EFlag.Cancel | EFlag.Apply | EFlag.ApplyAll | EFlag.Resizable | EFlag.SaveSize | EFlag.CenterOwner | EFlag.DockContent,
           null);

      var panel = new StackPanel();
      var RB = new TreeView()
      {
        BorderThickness = new System.Windows.Thickness(0),
        Background = Brushes.Transparent,
        BorderBrush = Brushes.Transparent,
        FontSize = 14,
      };
      var rootParent = new TreeViewItem()
      {
        Header = XLator.XL(Str.AdditionalSettings),
        IsExpanded = true,
        FontSize = 15,
      };

      // The tag strings given here have to match the case labels in TreeViewSelectionChanged, or
      // selecting the item falls through to the default page.
      var treeItemMatMap = UIExtensions.AddTreeViewItem(XLator.XL(Str.MaterialMapping), "MaterialMapping");
      // Selected is set before the handler is attached, so no page swap happens for it. The
      // material page is added directly at the end of the constructor instead.
      treeItemMatMap.IsSelected = true;
      treeItemMatMap.Selected += new System.Windows.RoutedEventHandler(TreeViewSelectionChanged);

      var treeItemCustomParms = UIExtensions.AddTreeViewItem(XLator.XL(Str.CustomFields), "CustomFields");
      treeItemCustomParms.Selected += new System.Windows.RoutedEventHandler(TreeViewSelectionChanged);

      var treeItemMiscSettings = UIExtensions.AddTreeViewItem(XLator.XL(Str.Settings), MiscSettingsKey);
      treeItemMiscSettings.Selected += new System.Windows.RoutedEventHandler(TreeViewSelectionChanged);

      // The chained assignment makes the material page both the cached page and the page shown
      // first.
      lastSelectedUserControl = UIMatlMap = MatlMappingUI();
      UICustomFldMap = CustomFieldsUI();
      UIMiscSettings = FudgeToleranceUI();

      rootParent.Items.Add(treeItemMatMap);
      rootParent.Items.Add(treeItemCustomParms);
      rootParent.Items.Add(treeItemMiscSettings);
      RB.Items.Add(rootParent);

      panel.Children.Add(RB);
      // The tree panel is added before the page, and each later page swap removes and re-adds only
      // the page.
      Panel.Children.Add(panel);
      Panel.Children.Add(lastSelectedUserControl);
    }

    /// <summary>
    /// TreeView items handler
    /// </summary>
    /// <param name="s"></param>
    /// <param name="e"></param>
    private void TreeViewSelectionChanged(object s, RoutedEventArgs e)
    {
      // The Tag is turned into a string by interpolation, so a null Tag becomes an empty string
      // and goes to the default case.
      string selectedTag = $"{(s as TreeViewItem).Tag}";

      // The old page is detached first, so the panel holds only one page at a time.
      Panel.Children.Remove(lastSelectedUserControl);
      lastSelectedUserControl = null;
      switch (selectedTag)
      {
        case "CustomFields":
          // The ?? rebuilds a page only if its cache field is null. Because the constructor fills
          // all three fields, the cached page is normally reused.
          lastSelectedUserControl = UICustomFldMap ?? (UICustomFldMap = CustomFieldsUI());
          break;
        case MiscSettingsKey:
          lastSelectedUserControl = UIMiscSettings ?? (UIMiscSettings = FudgeToleranceUI());
          break;
        case "MaterialMapping":
          lastSelectedUserControl = UIMatlMap ?? (UIMatlMap = MatlMappingUI());
          break;
        default:
          // An unknown tag builds a new material page on every call, and that page is not stored
          // in UIMatlMap.
          lastSelectedUserControl = MatlMappingUI();
          break;
      }

      Panel.Children.Add(lastSelectedUserControl);
      // Docks the page to the left, next to the tree.
      DockPanel.SetDock(lastSelectedUserControl, Dock.Left);
    }

    /// <summary>
    /// Page for mapping the add-in materials to the system materials
    /// </summary>
    /// <returns></returns>
    internal UserControl MatlMappingUI()
    {
      // Works on a new dictionary copied from Settings.MaterialMap. Map and Unmap change only this
      // copy until the Closed handler assigns it back.
      var cadAddinPXMatlMap = new Dictionary<string, string>(Settings.MaterialMap);

      var matlMapControl = new UserControl()
      {
        Margin = new Thickness(0, 5, 0, 0)
      };

      // ------------------------------------------
      // Page content
      // ------------------------------------------
      var spMain = new StackPanel() { Margin = new Thickness(2, 2, 8, 2) };

      // ------------------------------------------
      // Header
      // ------------------------------------------
      var spHeader = new StackPanel() { Margin = new Thickness(2, 5, 2, 2) };
      spHeader.AddRowHeader(XLator.XL(Str.MaterialMapping), out var hdrTitle);

      // ------------------------------------------
      // Keyword Search
      // ------------------------------------------
      // Materials list and labels
      var swMatl = new StackPanel() { Orientation = Orientation.Horizontal };
      var swMat = new ListBox()
      {
        Width = 250,
        Margin = new Thickness(5),
        Height = 200,
        SelectionMode = SelectionMode.Single
      };

      var pxMatl = new StackPanel() { Orientation = Orientation.Horizontal };
      var pxRawMat = new ListBox()
      {
        Width = 200,
        Margin = new Thickness(5),
        Height = 200,
        SelectionMode = SelectionMode.Single
      };

      var swMatLbl = new Label()
      {
        Margin = new Thickness(2),
        Content = $"{AddinName} {XLator.XL(Str.Material)}",
        FontWeight = FontWeights.Normal,
        FontSize = 17,
        Width = 250
      };

      var pxMatLbl = new Label()
      {
        Margin = new Thickness(5, 2, 2, 2),
        Content = XLator.XL(Str.PXMaterial),
        FontWeight = FontWeights.Normal,
        FontSize = 17,
        Width = 200
      };

      swMatl.Add(swMatLbl).Add(pxMatLbl);

      // Search boxes
      var pxsearch = new StackPanel() { Orientation = Orientation.Horizontal };
      var swSearchPrompt = XLExtensions.XL($"Search by {AddinName} material");
      var tbSWSearchbar = new PXSearchBox()
      {
        Width = 250,
        Height = 23,
        Margin = new Thickness(5, 2, 2, 2),
        ToolTip = swSearchPrompt
      };
      tbSWSearchbar.TextBox.PromptText = swSearchPrompt;
      tbSWSearchbar.TextBox.TextChanged += (s, e) =>
      {
        var searchStr = tbSWSearchbar.TextBox.Text;
        // A non-blank search keeps only the add-in materials for which ContainsIC(searchStr) is
        // true. A blank search yields an empty result here, which the next statement replaces with
        // the full list.
        var MatQry = settingsPair[MatlMapKey]
          .Where(m => !searchStr.IsBlank() && m.ContainsIC(searchStr)).ToList();
        MatQry = !searchStr.IsBlank()
                  ? MatQry
                  : settingsPair[MatlMapKey];
        // Setting ItemsSource to null first makes the list box drop its old items before it binds
        // the new list.
        swMat.ItemsSource = null;
        swMat.ItemsSource = MatQry;
      };

      // Called before reading DradetorMaterialMapping, presumably to fill it; the keys are
      // snapshotted into a list at this point.
      Dradetor.API.Material.PXMatlMapping();
      var dradetorMatls = Dradetor.API.Material.DradetorMaterialMapping.Keys.ToList();

      // Same filtering as the add-in search box, but over the dradetorMatls list taken once when
      // the page is built.
      var PXSearchPrompt = XLExtensions.XL($"Search by Fennoza material");
      var tbPXSearchbar = new PXSearchBox()
      {
        Width = 200,
        Height = 23,
        Margin = new Thickness(8, 2, 2, 2),
        ToolTip = PXSearchPrompt
      };
      tbPXSearchbar.TextBox.PromptText = PXSearchPrompt;
      tbPXSearchbar.TextBox.TextChanged += (s, e) =>
      {
        var searchStr = tbPXSearchbar.TextBox.Text;
        var MatQry = dradetorMatls.Where(m => !searchStr.IsBlank() && m.ContainsIC(searchStr)).ToList();
        MatQry = !searchStr.IsBlank()
                  ? MatQry
                  : dradetorMatls;
        pxRawMat.ItemsSource = null;
        pxRawMat.ItemsSource = MatQry;
      };

      pxsearch.Add(tbSWSearchbar).Add(tbPXSearchbar);

      // Both lists start unfiltered. The search handlers later swap in filtered lists.
      swMat.ItemsSource = settingsPair[MatlMapKey];
      pxRawMat.ItemsSource = dradetorMatls;

      // separateLbl is the Map button. The shared click handler tells the two buttons apart by
      // reference to unmapbtn.
      var separateLbl = UIExtensions.AddButton(XLator.XL(Str.Map));
      var unmapbtn = UIExtensions.AddButton(XLator.XL(Str.Unmap));

      var buttonsPanel = new StackPanel() { Orientation = Orientation.Vertical };

      // Mapping list
      var table = new DataTable();
      table.Columns.Add(XLExtensions.XL($"{AddinName} {Str.Material}"), typeof(string)).ReadOnly = true;
      table.Columns.Add(XLator.XL(Str.PXMaterial), typeof(string)).ReadOnly = true;

      // List for the SW-PX mapping with headers
      var swpxmapLbl = new Label()
      {
        Margin = new Thickness(2, 2, 2, 2),
        Content = $"{AddinName} - {XLator.XL(Str.PXMaterialMapping)}",
        FontSize = 17
      };
      // Shows one row per entry of the working copy cadAddinPXMatlMap. Its rows come only from
      // RefreshSwPXMapList.
      var swPXMapList2 = new DataGrid()
      {
        Width = 460,
        Margin = new Thickness(5),
        Height = 180,
        Background = Brushes.WhiteSmoke,
        VerticalScrollBarVisibility = UIExtensions.SBAuto,
        HorizontalScrollBarVisibility = UIExtensions.SBAuto,
        VerticalGridLinesBrush = Brushes.LightGray,
        HorizontalGridLinesBrush = Brushes.LightGray,
        HorizontalAlignment = UIExtensions.HLeft,
        MinColumnWidth = 110
      };
      // Called here because the local function uses both table and swPXMapList2, so both must
      // already exist.
      RefreshSwPXMapList();

      separateLbl.Click += MatlMapButton_Click;
      unmapbtn.Click += MatlMapButton_Click;

      // Picking an add-in material looks for the mapping row whose first column matches it by
      // EqualsIC. It selects and scrolls to that row, then selects the mapped material in the
      // right-hand list. If no row matches, nothing else changes.
      swMat.SelectionChanged += (s, e) =>
      {
        if ((s as ListBox).SelectedItem == null)
          return;

        // index counts rows in ItemsSource so that the same position can be taken from Items,
        // which gives the row object the grid selects.
        int index = 0;
        foreach (var item in swPXMapList2.ItemsSource)
        {
          var row = (item as DataRowView)?.Row;
          if ($"{row[0]}".EqualsIC($"{(s as ListBox).SelectedItem}"))
          {
            var model = swPXMapList2.Items[index];
            swPXMapList2.SelectedItem = model;
            swPXMapList2.ScrollIntoView(model);

            // The mapped value is trimmed before it is set as SelectedItem. It is only selected if
            // it equals an entry in pxRawMat's current items.
            var pxItem = $"{row[1]}".Trim();
            pxRawMat.SelectedItem = pxItem;
            pxRawMat.ScrollIntoView(pxItem);
            return;
          }
          index++;
        }
      };

      // Picking a mapping row selects its add-in material in the left list. Any exception raised
      // while doing this is swallowed.
      swPXMapList2.SelectionChanged += (s, e) =>
      {
        try
        {
          if ((s as DataGrid).SelectedItem == null)
            return;

          var row = (s as DataGrid).SelectedItem is DataRowView drv
                    ? drv.Row
                    : null;
          if (row == null)
            return;

          // Delete any search strings
          tbSWSearchbar.TextBox.Clear();
          tbPXSearchbar.TextBox.Clear();

          foreach (var item in swMat.ItemsSource)
          {
            if ($"{row[0]}".EqualsIC($"{item}"))
            {
              var swItem = $"{item}";
              // The list holds strings, so setting SelectedItem to the string form of the matching
              // item selects that entry.
              swMat.SelectedItem = swItem;
              swMat.ScrollIntoView(swItem);
              break;
            }
          }

        }
        catch (System.Exception)
        {
        }
      };

      // Add controls
      pxMatl.Add(swMat).Add(pxRawMat);

      buttonsPanel.Add(separateLbl).Add(unmapbtn);

      pxMatl.Add(buttonsPanel);
      spMain.Add(spHeader).Add(swMatl).Add(pxsearch).Add(pxMatl).Add(swpxmapLbl).Add(swPXMapList2);

      // Form closing
      Closed += (s, e) =>
      {
        if (Cancelled)
          return;

        // Save updated mapping
        Settings.MaterialMap = cadAddinPXMatlMap;
      };

      matlMapControl.Content = spMain;
      return matlMapControl;

      // Map or unmap the selected add-in material
      void MatlMapButton_Click(object sender, RoutedEventArgs e)
      {
        var btn = sender as Button;
        if (btn == null)
          return;

        if (swMat.SelectedItem != null)
        {
          string selectedSWMatl = $"{swMat.SelectedItem}";
          if (btn == unmapbtn)
            cadAddinPXMatlMap.Remove(selectedSWMatl);
          else if (pxRawMat.SelectedItem != null)
            cadAddinPXMatlMap[selectedSWMatl] = $"{pxRawMat.SelectedItem}";

          RefreshSwPXMapList();
        }
      }

      // Rebuild the mapping list from the current mapping
      void RefreshSwPXMapList()
      {
        table.Clear();
        foreach (var pair in cadAddinPXMatlMap)
        {
          DataRow dr = table.NewRow();
          dr[0] = pair.Key;
          dr[1] = pair.Value;
          table.Rows.Add(dr);
        }

        swPXMapList2.ItemsSource = null;
        swPXMapList2.ItemsSource = table.AsDataView();
      }
    }

    /// <summary>
    /// Page for the thickness tolerance and configuration settings
    /// </summary>
    /// <returns></returns>
    internal UserControl FudgeToleranceUI()
    {
      // Take a copy of current settings
      var settings = Settings.MiscSettings;

      var fudgeUserControl = new UserControl()
      {
        Margin = new Thickness(0, 5, 0, 0)
      };

      // ------------------------------------------
      // Page content
      // ------------------------------------------
      var spMain = new StackPanel() { Margin = new Thickness(2, 2, 8, 2) };

      // ------------------------------------------
      // Thickness fudge additive
      // ------------------------------------------
      var sp = new StackPanel() { Margin = new Thickness(2, 5, 2, 2) };
      spMain.Add(sp);

      // Header
      sp.AddRowHeader(XLator.XL(Str.Settings), out _);

      AddRow().AddRowSpinBx(XLator.XL(Str.ThicknessTolerance) + ": ", out _, out PXSpinBox spbx);
      spbx.Value = settings.ThicknessFudge;

      AddRow().AddRowCBox(XLator.XL(Str.MultiConfigExport), out CheckBox cbx);
      cbx.IsChecked = settings.DoSaveAllPartConfigurations;

      AddRow().AddRowCBox(XLator.XL(Str.AppendConfigName), out CheckBox cbx1);
      cbx1.IsChecked = settings.DoAppendConfigName;

      AddRow().AddRowTextBx(XLator.XL(Str.ConfigSeparator) + ": ", out _, out TextBox tbx1);
      tbx1.Width = 40;
      tbx1.Padding = new Thickness(2);
      // MaxLength allows a separator of at most two characters, and it may also be empty.
      tbx1.MaxLength = 2;
      tbx1.Text = settings.ConfigSeparator;

      // Form closing
      Closing += (s, e) =>
      {
        if (Cancelled)
          return;

        // Errors from an earlier close attempt are cleared first, so only the current text decides
        // whether the close is blocked.
        fudgeUserControl.ClearError();

        // An empty separator is accepted. A non-empty one must pass CADPart.IsFilenameValid.
        if (tbx1.Text.Length > 0 && !CADPart.IsFilenameValid(tbx1.Text))
          fudgeUserControl.SetError(tbx1, Str.InvalidFileName);
        if (fudgeUserControl.HasErrors())
        {
          e.Cancel = true;
          return;
        }

        // Values are copied from the controls only after validation has passed. A checkbox with an
        // unset IsChecked value saves false.
        settings.ThicknessFudge = spbx.Value;
        settings.DoSaveAllPartConfigurations = cbx.IsChecked.GetValueOrDefault();
        settings.DoAppendConfigName = cbx1.IsChecked.GetValueOrDefault();
        settings.ConfigSeparator = tbx1.Text;

        AddinOptionsDlg.Settings.MiscSettings = settings;
      };

      fudgeUserControl.Content = spMain;
      return fudgeUserControl;

      // New row panel on the page
      StackPanel AddRow()
      {
        var row = new StackPanel()
        {
          Margin = new Thickness(5, 5, 2, 2),
          IsEnabled = true,
          HorizontalAlignment = HorizontalAlignment.Left
        };
        spMain.Add(row);
        return row;
      }
    }

    /// <summary>
    /// Page for mapping the system fields to the add-in custom properties
    /// </summary>
    /// <returns></returns>
    internal UserControl CustomFieldsUI()
    {
      // Works on a new dictionary copied from Settings.CustomFields, keyed by the system field
      // name. The Closed handler assigns it back.
      var cadAddinPXFieldMap = new Dictionary<string, string>(Settings.CustomFields);

      var customFieldsControl = new UserControl()
      {
        Margin = new Thickness(0, 5, 0, 0)
      };

      // ------------------------------------------
      // Page content
      // ------------------------------------------
      var spMain = new StackPanel() { Margin = new Thickness(2, 2, 8, 2) };

      var spHeader = new StackPanel() { Margin = new Thickness(2, 5, 2, 2) };
      spHeader.AddRowHeader(XLator.XL(Str.CustomFieldMapping), out var hdrTitle);

      var spCustomFields = new StackPanel() { Orientation = Orientation.Horizontal };
      var dradetorFields = new ListBox()
      {
        Width = 230,
        Margin = new Thickness(5),
        Height = 200,
        SelectionMode = SelectionMode.Single
      };

      var matchMat = new StackPanel() { Orientation = Orientation.Horizontal };
      // The left list offers three fixed system field names that can be mapped.
      dradetorFields.ItemsSource = new[] { "Material", "Revision", "Customer" }.ToList();

      var pxFieldsLbl = new Label()
      {
        Margin = new Thickness(2, 2, 2, 2),
        Content = XLator.XL(Str.PXField),
        FontWeight = FontWeights.Normal,
        FontSize = 17,
        Width = 230
      };

      var swFieldLbl = new Label()
      {
        Margin = new Thickness(5, 2, 2, 2),
        Content = $"{AddinName} {XLator.XL(Str.Field)}",
        FontWeight = FontWeights.Normal,
        FontSize = 17,
        Width = 230
      };

      spCustomFields.Add(pxFieldsLbl).Add(swFieldLbl);

      // Mapping button
      var separateLbl = UIExtensions.AddButton(XLator.XL(Str.Map));
      var unmapbtn = UIExtensions.AddButton(XLator.XL(Str.Unmap));

      var dataGrid = new DataGrid()
      {
        Width = 230,
        Margin = new Thickness(5),
        Height = 200,
        VerticalScrollBarVisibility = UIExtensions.SBAuto,
        HorizontalScrollBarVisibility = UIExtensions.SBAuto,
        VerticalGridLinesBrush = Brushes.LightGray,
        HorizontalGridLinesBrush = Brushes.LightGray,
        Background = Brushes.WhiteSmoke,
        MinColumnWidth = 110
      };

      // Create the table for the params
      var table = new DataTable();
      table.Columns.Add(XLator.XL(Str.Field), typeof(string)).ReadOnly = true;
      table.Columns.Add(XLator.XL(Str.CustomParameter), typeof(string)).ReadOnly = true;

      // Populate the params list
      foreach (string parm in settingsPair[CustomFldKey].OrderBy(x => x))
      {
        if (parm.Contains(':'))
        {
          var items = parm.Split(':');
          DataRow dr = table.NewRow();
          dr[0] = items[1];
          dr[1] = items[2];
          table.Rows.Add(dr);
        }
      }

      dataGrid.ItemsSource = null;
      dataGrid.ItemsSource = table.AsDataView();

      // List for the SW-PX mapping with headers
      var swpxmapLbl = new Label()
      {
        Margin = new Thickness(2, 2, 2, 2),
        Content = $"{AddinName} - {XLator.XL(Str.CustomField)}",
        FontWeight = FontWeights.Normal,
        FontSize = 17
      };

      var swPXMapList2 = new DataGrid()
      {
        Width = 470,
        Margin = new Thickness(5),
        Height = 180,
        Background = Brushes.WhiteSmoke,
        HorizontalAlignment = UIExtensions.HLeft,
        VerticalScrollBarVisibility = UIExtensions.SBAuto,
        HorizontalScrollBarVisibility = UIExtensions.SBAuto,
        VerticalGridLinesBrush = Brushes.LightGray,
        HorizontalGridLinesBrush = Brushes.LightGray,
        MinColumnWidth = 110
      };

      // Mapping table columns: the system field (the dictionary key), then the two colon-separated
      // parts of the stored value.
      var table2 = new DataTable();
      table2.Columns.Add(XLator.XL(Str.PXField), typeof(string)).ReadOnly = true;
      table2.Columns.Add(AddinName + " " + XLator.XL(Str.Field), typeof(string)).ReadOnly = true;
      table2.Columns.Add(XLator.XL(Str.CustomProperty), typeof(string)).ReadOnly = true;
      // Called here because the local function uses both table2 and swPXMapList2.
      RefreshCustParamMapList();

      separateLbl.Click += CustomFieldsMapHandler;
      unmapbtn.Click += CustomFieldsMapHandler;

      // Picking a system field selects its mapping row and remembers that row's add-in field. It
      // then selects the row in dataGrid whose field equals the part of that value before the
      // first space. With no mapping, customParam stays empty and is compared as an empty string.
      dradetorFields.SelectionChanged += (s, e) =>
      {
        if (swPXMapList2.ItemsSource == null || dataGrid.ItemsSource == null)
          return;
        if ((s as ListBox).SelectedItem == null)
          return;

        string item = $"{(s as ListBox).SelectedItem}";
        int i = 0;
        string customParam = "";
        foreach (var dataItem in swPXMapList2.ItemsSource)
        {
          var row = (dataItem as DataRowView)?.Row;
          if ($"{row[0]}".EqualsIC(item))
          {
            var model = swPXMapList2.Items[i];
            customParam = $"{row[1]}";
            swPXMapList2.SelectedItem = model;
            swPXMapList2.ScrollIntoView(model);
            break;
          }
          i++;
        }

        // ---
        i = 0;
        foreach (var dataItem in dataGrid.ItemsSource)
        {
          var row = (dataItem as DataRowView)?.Row;
          if ($"{row[0]}".EqualsIC(customParam.Split(' ')[0]))
          {
            var model = dataGrid.Items[i];
            dataGrid.SelectedItem = model;
            dataGrid.ScrollIntoView(model);
            return;
          }
          i++;
        }
      };

      // Picking a mapping row selects the matching system field in the left list. Any exception
      // raised while doing this is swallowed.
      swPXMapList2.SelectionChanged += (s, e) =>
      {
        try
        {
          if ((s as DataGrid).SelectedItem == null)
            return;

          var row = (s as DataGrid).SelectedItem is DataRowView drv
                    ? drv.Row
                    : null;
          if (row == null)
            return;

          foreach (var item in dradetorFields.ItemsSource)
          {
            if ($"{row[0]}".EqualsIC($"{item}"))
            {
              dradetorFields.SelectedItem = $"{item}";
              dradetorFields.ScrollIntoView(item);
              break;
            }
          }
        }
        catch (System.Exception)
        {
        }
      };

      // Picking an add-in field selects the mapping row that uses the same field in its second
      // column, so the user can see where it is already mapped.
      dataGrid.SelectionChanged += (s, e) =>
      {
        try
        {
          if ((s as DataGrid).SelectedItem == null)
            return;

          var row = (s as DataGrid).SelectedItem is DataRowView drv
                    ? drv.Row
                    : null;
          if (row == null)
            return;

          int i = 0;
          foreach (var item in swPXMapList2.ItemsSource)
          {
            var mapRow = (item as DataRowView).Row;
            if ($"{mapRow[1]}".EqualsIC($"{row[0]}"))
            {
              var model = swPXMapList2.Items[i];
              swPXMapList2.SelectedItem = model;
              swPXMapList2.ScrollIntoView(model);
              break;
            }
            i++;
          }
        }
        catch (System.Exception)
        {
        }
      };

      // Add items to panels
      matchMat.Add(dradetorFields).Add(dataGrid);
      var customSpBtnGroup = new StackPanel() { Orientation = Orientation.Vertical };
      customSpBtnGroup.Add(separateLbl).Add(unmapbtn);
      matchMat.Children.Add(customSpBtnGroup);

      spMain.Add(spHeader).Add(spCustomFields).Add(matchMat).Add(swpxmapLbl).Add(swPXMapList2);

      // Form closing
      Closed += (s, e) =>
      {
        if (Cancelled)
          return;

        // Save updated mapping
        Settings.CustomFields = cadAddinPXFieldMap;
      };

      customFieldsControl.Content = spMain;
      return customFieldsControl;

      // Handle the custom field mapping
      void CustomFieldsMapHandler(object sender, RoutedEventArgs e)
      {
        var btn = $"{(sender as Button).Content}";

        if (dradetorFields.SelectedItem != null && dataGrid.SelectedItem != null)
        {
          var dgSelected = (dataGrid.SelectedItem as DataRowView).Row;
          if (!string.IsNullOrEmpty($"{dgSelected[1]}"))
          {
            string selectedSWField = $"{dradetorFields.SelectedItem}";
            if (btn.EqualsIC(XLator.XL(Str.Unmap)))
              cadAddinPXFieldMap.Remove(selectedSWField);
            else
              cadAddinPXFieldMap[selectedSWField] = $"{dgSelected[0]}:{ dgSelected[1]}";
          }
        }

        RefreshCustParamMapList();
      }

      // Rebuild the mapping list from the current mapping
      void RefreshCustParamMapList()
      {
        table2.Clear();
        foreach (var pair in cadAddinPXFieldMap)
        {
          if (pair.Value.Contains(':'))
          {
            DataRow dr = table2.NewRow();
            dr[0] = pair.Key;
            var parts = pair.Value.Split(':');
            dr[1] = parts[0];
            dr[2] = parts[1];
            table2.Rows.Add(dr);
          }
        }

        swPXMapList2.ItemsSource = null;
        swPXMapList2.ItemsSource = table2.AsDataView();
      }
    }

    #endregion
  }
}
