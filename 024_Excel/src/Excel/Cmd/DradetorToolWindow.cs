/*
 * Builds a borderless dialog where the user maps each field in Program.Schemas to a column of the
 * loaded spreadsheet table, then saves the mapping into mapping.json under Program.Config.Roaming.
 * The spreadsheet appears in one grid and a preview grid shows up to five rows of the mapped
 * values. Shared state is the mCombiPair dictionary (schema field name to column header), plus
 * list items that carry Opacity 0.6 and a Tag once mapped. The user selects a field in the list,
 * then clicks a column header or cell to map it, and double-clicks a mapped field to unmap it.
 * Every closing path runs Exit, which sets Program.AppCmdCode and closes.
 */
using Dradetor.API.WPF;
using Dradetor.Tools;
using System.Buffers;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Excel.Cmd;
using PxData = System.Data;

namespace Excel.Cmd;

/// <summary>
/// Tool dialog window class for setup of data import.
/// </summary>
public class DradetorToolWindow : PXWindow
{
    /// <summary>
    /// Shown in the file path label and as that label's tooltip.
    /// </summary>
    private readonly string mSpreadsheetPath;
    /// <summary>
    /// Source table; SaveConfig replaces it with a copy holding only the ordered columns from
    /// Program.GetOrderedResult.
    /// </summary>
    private PxData.DataTable mData;
    private Button mSaveBtn;
    private TextBox mMapNameTxtBx;
    private ListBox lbFennozaFlds;
    /// <summary>
    /// Preview rows keyed by translated field names: at most five rows, filled from the mapped
    /// spreadsheet columns.
    /// </summary>
    private PxData.DataTable mPreviewTable;
    private DataGrid mPreviewGrid;
    /// <summary>
    /// Set to the same table as mData during layout; column index lookups and preview values come
    /// from it, and SaveConfig does not replace it.
    /// </summary>
    private PxData.DataTable mImportedData;
    private DataGrid mImportedFileViewDG;
    /// <summary>
    /// When non-null the dialog edits this map: the name is read-only, Save starts enabled and the
    /// preview is prefilled.
    /// </summary>
    private JobSpreadSheetMap mSavedMap;

    /// <summary>
    /// Used in the Loaded handler to make this window a child of the host window handle.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    static extern long SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

    /// <summary>
    /// Gives focus back to the host window on load and in Exit.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// DradetorToolWindow Constructor.
    /// </summary>
    /// <param name="data"><see cref="PxData.DataTable"/> generated from file.</param>
    /// <param name="path"><see cref="string"/> to current path.</param>
    /// <param name="map">
    /// Previously saved <see cref="JobSpreadSheetMap"/> to edit, or null for a new mapping.
    /// </param>
    public DradetorToolWindow(PxData.DataTable data, string path, JobSpreadSheetMap map = null)
    {
        mData = data;
        mSpreadsheetPath = path;
        mSavedMap = map;

        // The fields must be assigned first, because the layout code reads mSavedMap and
        // mSpreadsheetPath.
        LoadWindowContent(mData);
    }

    /// <summary>
    /// Index of the spreadsheet grid column currently highlighted for the list selection; -1 means
    /// none has been highlighted yet.
    /// </summary>
    int prevSelectionID = -1;
    /// <summary>
    /// Schema field name to spreadsheet column header. In edit mode it is replaced by the saved
    /// map's own KVPairs dictionary, so later edits change that same object.
    /// </summary>
    Dictionary<string, string> mCombiPair = new();

    /// <summary>
    /// Value used to keep track of main Excel window.
    /// </summary>
    private IntPtr mParentWindow = IntPtr.Zero;

    /// <summary>
    /// Derived method used to build window content.
    /// </summary>
    /// <param name="data"><see cref="PxData.DataTable"/> for reference and later processing.</param>
    private void LoadWindowContent(PxData.DataTable data)
    {
        Init(XLator.XL("Str.DialogHeader"), EFlag.WtrMark | EFlag.AllowsLTOrTrueBlack, null);

        // Initialization
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Width = 800;
        Height = 500;
        AllowsTransparency = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The ParentWindow environment variable carries the host window handle as a decimal
        // number. For example, "1234" gives mParentWindow 1234, centers the dialog on its owner
        // and hides it from the taskbar. A missing, unparsable or non-positive value keeps the
        // dialog centered on screen as a top-level window.
        if (long.TryParse(Environment.GetEnvironmentVariable("ParentWindow"), out long lngHwnd) && lngHwnd > 0)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            mParentWindow = new IntPtr(lngHwnd);

            // Reparenting waits for Loaded because WindowInteropHelper.Handle is zero until the
            // native window has been created.
            Loaded += (a, b) =>
            {
                var hWndSource = new WindowInteropHelper(this);
                SetParent(hWndSource.Handle, mParentWindow);
                SetForegroundWindow(mParentWindow);
                // The list gets focus first and the name box gets keyboard focus last, so typing
                // lands in the name box.
                lbFennozaFlds.Focus();
                Keyboard.Focus(mMapNameTxtBx);
            };
        }

        // Escape closes through Exit, which sets the exit code just as Cancel does.
        KeyUp += (o, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Exit();
            }
        };

        // Window Layouts
        DockPanel mainPanel = new()
        {
            LastChildFill = true,
            Margin = new(12, 0, 12, 12)
        };

        // This flag selects edit mode or new-map mode for the rest of the layout.
        bool hasSavedMap = (mSavedMap != null);

        // Init Npopver
        DockPanel chntPanel = new()
        {
            LastChildFill = true
        };
        DockPanel.SetDock(chntPanel, Dock.Top);

        #region --HintPopover--

        // The hint text appears only for a new mapping; in edit mode chntPanel stays empty.
        if(mSavedMap is null)
        {
            TextBlock txt = new()
            {
                Text = XLator.XL("Str.NewMappingPrompt"),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None
            };

            chntPanel.Children.Add(txt);
        }
        #endregion

        Label lblMapName = new()
        {
            Content = XLator.XL("Str.MapName"),
            FontSize = Theme.StdFontSize,
            FontFamily = new FontFamily("Segoe UI"),
            Margin = new(-3, 0, 0, 0)
        };

        mMapNameTxtBx = new TextBox()
        {
            FontSize = Theme.StdFontSize,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Theme.CtrlBgrd.ToBrush(true),
            VerticalContentAlignment = VerticalAlignment.Center,
            TabIndex = 0
        };

        // The name cannot change while editing, so SaveConfig finds the stored entry by this same
        // name.
        if (hasSavedMap)
        {
            mMapNameTxtBx.Text = mSavedMap.Name;
            mMapNameTxtBx.IsReadOnly = true;
        }

        // The handler is attached after the prefilled text is set, so it does not fire for it; the
        // initial Save state is decided further down.
        mMapNameTxtBx.TextChanged += MapNameTextChanged;
        #region --PraxteraFlds--

        var lstPanel = new DockPanel
        {
            Width = 200,
            LastChildFill = true
        };
        DockPanel.SetDock(lstPanel, Dock.Left);

        Label dradetorFieldsLabel = new()
        {
            Content = XLator.XL("Str.DradetorFields"),
            FontSize = Theme.StdFontSize,
            FontFamily = new FontFamily("Segoe UI Bold"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(-5, 0, 0, 0)
        };

        // Each item's Name holds the raw schema string, which is the key used in mCombiPair;
        // Content holds the translated label.
        lbFennozaFlds = new ListBox()
        {
            FontSize = Theme.StdFontSize,
            Margin = new(0, 0, 0, -3)
        };

        lbFennozaFlds.MouseDoubleClick += LbMouseDoubleClick;
        lbFennozaFlds.SelectionChanged += LbSelectionChanged;

        foreach (string s in Program.Schemas)
        {
            ListBoxItem itm = new()
            {
                Name = s,
                Content = XLator.XL(s),
            };

            lbFennozaFlds.Items.Add(itm);

            // The Thickness item gets the ignore-thickness hint instead of its own translated
            // name.
            if(s == "Thickness")
            {
                itm.ToolTip = XLator.XL("ToolTip.IgnoreThickness");
            }
            else
            {
                itm.ToolTip = XLator.XL(s);
            }
            
            // When the item has a Tag, the tooltip is rebuilt as a mapping summary each time it
            // opens.
            itm.ToolTipOpening += LbItemToolTipOpening;

            // Opacity 0.6 marks a mapped field, and LbMouseDoubleClick only unmaps items below
            // 1.0. Saved fields get no Tag here, so their tooltip stays plain until they are
            // mapped again in the grid.
            if (hasSavedMap && mSavedMap.KVPairs.ContainsKey(s))
            {
                itm.Opacity = 0.6;
            }
        }

        // Inside lableBx the heading docks to the top, the name row to the bottom, and the list
        // fills the space left.
        DockPanel titlePanel = new() { Margin = new(0, 5, 0, 0) };
        titlePanel.Children.Add(lblMapName);
        titlePanel.Children.Add(mMapNameTxtBx);
        DockPanel lableBx = new();
        DockPanel.SetDock(dradetorFieldsLabel, Dock.Top);
        lableBx.Children.Add(dradetorFieldsLabel);
        DockPanel.SetDock(titlePanel, Dock.Bottom);
        lableBx.Children.Add(titlePanel);
        lableBx.Children.Add(lbFennozaFlds);

        lstPanel.Children.Add(lableBx);
        Border lblBorder = new() { Child = lstPanel };

        #endregion

        #region --ExcelFlds--

        DockPanel pvwPanel = new() { LastChildFill = true, Margin = new(10, 0, 0, 0) };

        StackPanel labelPanel = new() { Orientation = Orientation.Horizontal };

        Label lblSheetName = new Label()
        {
            Content = XLator.XL("Str.Spreadsheet"),
            FontFamily = new FontFamily("Segoe UI Bold"),
            FontSize = Theme.StdFontSize,
            Margin = new(-3, 0, 0, 0)
        };

        Label lblFilePath = new()
        {
            Content = $"{XLator.XL("Str.FilePath")}: {mSpreadsheetPath}",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = Theme.StdFontSize,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = mSpreadsheetPath
        };

        labelPanel.Children.Add(lblSheetName);
        labelPanel.Children.Add(lblFilePath);

        DockPanel.SetDock(labelPanel, Dock.Top);

        DockPanel impPanel = new() { Height = 230 };

        DockPanel.SetDock(impPanel, Dock.Top);

        // A click on a column header raises ButtonBase.ClickEvent, which is routed to
        // GridSelectedCellsChanged with RoutedEventArgs. Clicking a header therefore maps the
        // whole column, just as selecting a cell does.
        var cellStyle = ToolUI.GetDataTableHeaderStyle();
        cellStyle.Setters.Add(new EventSetter(ButtonBase.ClickEvent, new RoutedEventHandler(GridSelectedCellsChanged)));

        mImportedFileViewDG = new DataGrid
        {
            BorderThickness = new Thickness(0),
            GridLinesVisibility = DataGridGridLinesVisibility.Vertical,
            SelectionMode = DataGridSelectionMode.Single,
            ColumnWidth = new(1, DataGridLengthUnitType.Star)
        };

        // Selecting a cell reaches the same handler with SelectedCellsChangedEventArgs.
        mImportedFileViewDG.SelectedCellsChanged += GridSelectedCellsChanged;

        mImportedFileViewDG.IsReadOnly = true;
        mImportedFileViewDG.ColumnHeaderStyle = cellStyle;
        mImportedFileViewDG.CellStyle = ToolUI.GetDataTableCellStyle();
        mImportedFileViewDG.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
        mImportedFileViewDG.HeadersVisibility = DataGridHeadersVisibility.Column;
        mImportedFileViewDG.CanUserSortColumns = false;
        // Columns are generated from the table in order, so a grid column index equals its
        // DataTable column index; LbSelectionChanged relies on this.
        mImportedFileViewDG.ItemsSource = data.AsDataView();
        mImportedData = data;

        impPanel.Children.Add(mImportedFileViewDG);

        pvwPanel.Children.Add(labelPanel);
        pvwPanel.Children.Add(impPanel);

        #endregion

        #region --PreviewFlds--

        var capPreviewPanel = new StackPanel();

        Label lblPreview = new()
        {
            Content = XLator.XL("Str.MapView"),
            FontFamily = new FontFamily("Segoe UI Bold"),
            FontSize = Theme.StdFontSize,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(-3, 0, 0, 0)
        };

        // Preview column names are translated field names. Thickness and custom fields are left
        // out here and only added once they are mapped.
        mPreviewTable = new();

        foreach (string s in Program.Schemas)
        {
            if (s != "Thickness" && !s.IsCustomField())
                mPreviewTable.Columns.Add(XLator.XL(s));
        }

        // Edit mode fills the preview from the saved pairs, looking up each spreadsheet column by
        // its stored header.
        if (hasSavedMap)
        {
            mCombiPair = mSavedMap.KVPairs;

            // The smaller of five and the spreadsheet row count: 3 data rows give 3 preview rows,
            // and 12 give 5.
            int rowRange = (data.Rows.Count >= 5) ? 5 : data.Rows.Count;
            // The first pair creates and adds the preview rows; every later pair writes into the
            // rows it created.
            bool isRowNew = true;
            foreach (var item in mSavedMap.KVPairs)
            {
                string index = XLator.XL(item.Key);
                string value = item.Value;

                // Thickness and custom fields need their own preview column before values can be
                // written into it.
                if (item.Key == "Thickness" || item.Key.IsCustomField())
                {
                    mPreviewTable.Columns.Add(index);
                }

                for (int i = 0; i < rowRange; i++)
                {
                    var row = isRowNew ? mPreviewTable.NewRow() : mPreviewTable.Rows[i];
                    row[index] = data.Rows[i][value];
                    if (isRowNew)
                        mPreviewTable.Rows.Add(row);
                }

                isRowNew = false;
            }
        }
        else
        {
            // A new mapping starts with five blank rows, because GridSelectedCellsChanged writes
            // into existing rows by index.
            for (int i = 0; i < 5; i++)
            {
                mPreviewTable.Rows.Add(mPreviewTable.NewRow());
            }
        }

        mPreviewGrid = new DataGrid
        {
            BorderThickness = new Thickness(0),
            GridLinesVisibility = DataGridGridLinesVisibility.Vertical,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ColumnWidth = new(1, DataGridLengthUnitType.Star),
            ColumnHeaderStyle = ToolUI.GetDataTableHeaderStyle(),
            CellStyle = ToolUI.GetDataTableCellStyle(),
            Visibility = Visibility.Visible,
            ItemsSource = mPreviewTable.DefaultView
        };

        capPreviewPanel.Children.Add(lblPreview);
        capPreviewPanel.Children.Add(mPreviewGrid);
        pvwPanel.Children.Add(capPreviewPanel);

        #endregion

        DockPanel btnPanel = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 5, 0, 0)
        };
        DockPanel.SetDock(btnPanel, Dock.Bottom);

        mSaveBtn = ToolUI.MakeButton(XLator.XL("Btn.Save"));
        mSaveBtn.TabIndex = 1;

        // A new map keeps Save disabled until MapNameTextChanged sees a non-empty name.
        if (hasSavedMap)
        {
            mSaveBtn.IsEnabled = true;
        }
        else
        {
            mSaveBtn.IsEnabled = false;
        }

        mSaveBtn.Click += (a, b) =>
        {
            // Grid selection handling is detached while saving; SaveConfig reattaches it whenever
            // it returns with the dialog still open.
            mImportedFileViewDG.SelectedCellsChanged -= GridSelectedCellsChanged;
            SaveConfig();
        };

        Button cnclBtn = ToolUI.MakeButton(XLator.XL("Btn.Cancel"));
        cnclBtn.Margin = new(10, 0, 0, 0);
        cnclBtn.TabIndex = 2;
        // Cancel follows the same Exit path as Escape and closing the window.
        cnclBtn.Click += (a, b) => Exit();

        btnPanel.Children.Add(mSaveBtn);
        btnPanel.Children.Add(cnclBtn);

        // Assemble
        mainPanel.Children.Add(chntPanel);
        mainPanel.Children.Add(btnPanel);
        mainPanel.Children.Add(lblBorder);
        mainPanel.Children.Add(pvwPanel);

        Panel.Children.Add(mainPanel);
    }

    /// <summary>
    /// A mapping tooltip is built only for items whose Tag is the string array {schema name, column
    /// header} set when mapping in the grid, and it shows "Field ⭢ Column" with an italic unmap
    /// hint below it.
    /// </summary>
    private void LbItemToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is not ListBoxItem itm) return;
        if (itm.Tag is not string[] strs) return;
        string fieldName = XLator.XL(strs[0]);
        string columnName = strs[1];

        var tip = new TextBlock();

        var mainLine = new Run($"{fieldName} {'⭢'} {columnName}")
        {
            FontWeight = FontWeights.SemiBold
        };
        tip.Inlines.Add(mainLine);

        // 第二行(斜体)
        var italicLine = new Run("\n" + XLator.XL("ToolTip.UnMapSelection"))
        {
            FontStyle = FontStyles.Italic
        };
        tip.Inlines.Add(italicLine);

        if (fieldName == "Thickness")
        {
            var thicknessLine = new Run("\n" + XLator.XL("ToolTip.IgnoreThickness"));
            tip.Inlines.Add(thicknessLine);
        }

        itm.ToolTip = tip;
    }

    /// <summary>
    /// <see cref="OnClosed(EventArgs)"/> handler intended to update
    /// <see cref="CmdCode"/> to prevent loop when closing main dialog window.
    /// </summary>
    /// <param name="e"><see cref="EventArgs"/></param>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Closing by any route, the title bar included, runs Exit, so the exit code is set and the
        // host regains focus.
        Exit();
    }

    /// <summary>
    /// Updated function shared by the OnClosed handler.
    /// </summary>
    private void Exit()
    {
        // Focus goes back to the host only when a parent handle was supplied.
        if (mParentWindow != IntPtr.Zero)
        {
            SetForegroundWindow(mParentWindow);
        }

        // Set on every exit path: Save success, Cancel, Escape and window close.
        Program.AppCmdCode = CmdCode.ApplicationExited;
        Close();
    }

    /// <summary>
    /// Event handler for ListBox selection change whcih will trigger dataGrid row highlighting.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void LbSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no selection, for example after a double-click unmaps a field, only the last
        // highlighted column is reset; prevSelectionID keeps its value.
        if (lbFennozaFlds.SelectedItem is not ListBoxItem selection)
        {
            if (prevSelectionID == -1) { return; }

            mImportedFileViewDG.Columns[prevSelectionID].CellStyle = ToolUI.GetSelectionResetStyle();
            return;
        }

        // Name holds the raw schema key used in mCombiPair.
        string key = selection.Name.ToString();
        mCombiPair.TryGetValue(key, out var pair);

        // The old highlight is cleared before anything new is applied, so at most one column stays
        // highlighted.
        if (prevSelectionID > -1)
        {
            mImportedFileViewDG.Columns[prevSelectionID].CellStyle = ToolUI.GetSelectionResetStyle();
        }

        // An unmapped field highlights nothing.
        if (pair is null) { return; }

        // For example, a field mapped to the third table column gives index 2, and grid column 2
        // is highlighted.
        int selectionID = mImportedData.Columns.IndexOf(pair);
        prevSelectionID = selectionID;
        mImportedFileViewDG.Columns[selectionID].CellStyle = ToolUI.GetAllColumnsSelectedStyle();

    }

    /// <summary>
    /// Event handler to clear previous mapping from UI.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void LbMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only items marked as mapped (Opacity below 1.0) are unmapped; double-clicking any other
        // item does nothing.
        if (lbFennozaFlds.SelectedItem is not ListBoxItem lbi) { return; }

        var str = lbi.Name.ToString();

        if (lbi.Opacity < 1.0)
        {
            mCombiPair.Remove(str);

            foreach (DataRow row in mPreviewTable.Rows)
            {
                // The preview column is blanked while its name still exists, and only afterwards
                // is it removed for Thickness or a custom field.
                row[XLator.XL(str)] = "";
            }

            if (str == "Thickness" || str.IsCustomField())
            {
                mPreviewTable.Columns.Remove(XLator.XL(str));
            }

            lbi.Opacity = 1.0;
            // Clearing the selection raises SelectionChanged, so LbSelectionChanged resets the
            // highlighted spreadsheet column.
            lbFennozaFlds.SelectedItem = null;
            // Binding a new view makes the preview grid drop the column that was just removed.
            mPreviewGrid.ItemsSource = mPreviewTable.AsEnumerable().AsDataView();
            lbi.ToolTip = XLator.XL(lbi.Name);
            // Without a Tag, LbItemToolTipOpening leaves the plain tooltip in place.
            lbi.Tag = null;
        }
    }

    /// <summary>
    /// Save is enabled while the name box is non-empty. A name of only spaces also enables it, and
    /// SaveConfig trims the name.
    /// </summary>
    private void MapNameTextChanged(object sender, TextChangedEventArgs e)
    {
        if (((TextBox)sender).Text.Length > 0)
        {
            mSaveBtn.IsEnabled = true;
            return;
        }

        mSaveBtn.IsEnabled = false;
        return;
    }

    /// <summary>
    /// Event handler for datagrid mouse over and mouse click events.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GridSelectedCellsChanged(object sender, EventArgs e)
    {
        // The column header is resolved differently for a cell selection and for a header click.
        object columnHeader = new();

        switch (e)
        {
            case SelectedCellsChangedEventArgs:
                // An empty selection, which also comes from the Clear below, stops here.
                if (mImportedFileViewDG.SelectedCells.Count == 0) { return; }
                columnHeader = mImportedFileViewDG.SelectedCells[0].Column.Header;
                break;
            // Here the sender is the clicked header, from the EventSetter. The handler is detached
            // while the column's first cell is selected in code, so that selection does not
            // re-enter this method, and reattached afterward.
            case RoutedEventArgs:
                DataGridColumnHeader button = (DataGridColumnHeader)sender;
                columnHeader = button.Content;
                mImportedFileViewDG.SelectedCellsChanged -= GridSelectedCellsChanged;
                mImportedFileViewDG.SelectedCells.Clear();
                foreach (var row in mImportedFileViewDG.Items)
                {
                    mImportedFileViewDG.SelectedCells.Add(new DataGridCellInfo(row, button.Column));
                    // Only the cell in the first row is selected; an empty grid selects nothing.
                    break; // We just need one.
                }
                mImportedFileViewDG.SelectedCellsChanged += GridSelectedCellsChanged;
                break;
            default:
                return;
        }

        try
        {
            // Mapping happens only while a field is selected in the list; otherwise a click just
            // selects cells.
            if (lbFennozaFlds.SelectedIndex >= 0)
            {
                var selectedItem = (ListBoxItem)lbFennozaFlds.SelectedItem;
                string key = selectedItem.Name;

                if (columnHeader != null)
                {
                    // A column may back only one field. If another field already uses it, a
                    // warning names that field and nothing changes; if the selected field already
                    // uses it, there is nothing to do.
                    if (mCombiPair.Values.Contains(columnHeader.ToString()!))
                    {
                        string mappedField = mCombiPair
                            .Where(x => x.Value == columnHeader.ToString())
                            .FirstOrDefault().Key;
                        if (mappedField == key) { return; }

                        string warningMsg =
                            string.Format(XLator.XL("Warn.MultipleMapping"), columnHeader, XLator.XL(mappedField));
                        MsgBox.Show(XLator.XL("Str.Warning"), warningMsg, this);
                        return;
                    }

                    // Remapping a field replaces its column. The first mapping of Thickness or a
                    // custom field also adds its preview column.
                    if (mCombiPair.ContainsKey(key))
                    {
                        mCombiPair[key] = columnHeader.ToString()!;
                    }
                    else
                    {
                        mCombiPair.Add(key, columnHeader.ToString()!);

                        if (key == "Thickness" || key.IsCustomField())
                        {
                            mPreviewTable.Columns.Add(XLator.XL(key));
                        }
                    }

                    // The Tag feeds the mapping tooltip built in LbItemToolTipOpening.
                    selectedItem.Tag = new string[] { selectedItem.Name, columnHeader.ToString()! };
                }

                int maxIndex;

                // maxIndex is the smaller of five and the row count, so 2 rows give 2 preview
                // rows.
                if (mImportedData.Rows.Count >= 5)
                {
                    maxIndex = 5;
                }
                else
                {
                    maxIndex = mImportedData.Rows.Count;
                }

                for (int i = 0; i < maxIndex; i++)
                {
                    var row = mPreviewTable.Rows[i];

                    string prxKey = "";

                    foreach (var item in mCombiPair)
                    {
                        prxKey = item.Key;
                        var value = mImportedData.Rows[i][item.Value];
                    }

                    // Copies the chosen column's first maxIndex values into the field's preview
                    // column. For example, a field mapped to "Amount" gets Amount from rows 0 to
                    // 4.
                    var cellValue = mImportedData.Rows[i][columnHeader.ToString()];

                    prxKey = XLator.XL(key);

                    row[prxKey] = cellValue;
                }

                selectedItem.Opacity = 0.6;
                // Binding a fresh copy of the table makes the preview grid rebuild its columns,
                // including any column just added.
                mPreviewGrid.ItemsSource = mPreviewTable.AsEnumerable().CopyToDataTable().DefaultView;
            }
        }
        catch { }
    }

    /// <summary>
    /// Event handler to handle when user is dragging the dialog.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // The window has no title bar, so a left press anywhere on it drags the dialog.
        DragMove();
        base.OnMouseLeftButtonDown(e);
    }

    /// <summary>
    /// Function that employs a rough sanitization to ensure dialog user has completed mapping.
    /// If the data is sufficent to get ODPro up and running, the function will save the map.
    /// </summary>
    private void SaveConfig()
    {
        int optionCount = 0;
        List<string> misMatch = [];

        // Fields are matched case-insensitively and Thickness is never required. An unmapped
        // optional field is counted, an unmapped custom field is ignored, and any other unmapped
        // field is listed as missing.
        foreach (string s in Program.Schemas)
        {
            if (!mCombiPair.Keys.Contains(s, StringComparer.OrdinalIgnoreCase) && !(s == "Thickness"))
            {
                if (Program.SchemaOptionFields.Contains(s, StringComparer.OrdinalIgnoreCase))
                {
                    optionCount++;
                    continue;
                }

                if (!Program.Customs.Contains(s, StringComparer.OrdinalIgnoreCase))
                {
                    misMatch.Add(XLator.XL(s));
                }
            }
        }

        // The dialog stays open, and grid handling detached by the Save click is reattached.
        if (misMatch.Count > 0)
        {
            string warningMsg = $"{XLator.XL("Warn.IncompleteMapFields")}\n" +
                $"'{string.Join(", ", misMatch)}'";
            MsgBox.Show(XLator.XL("Str.Warning"), warningMsg, this);
            mImportedFileViewDG.SelectedCellsChanged += GridSelectedCellsChanged;
            return;
        }

        string newMapName = mMapNameTxtBx.Text.Trim();

        var mapData = Program.MapData;
        // A duplicate name blocks saving only when Program.ConfigReadMode is false.
        bool isNameDuplicated = mapData is not null ? mapData.Maps.Any(x => x.Name == newMapName) : false;

        if (!Program.ConfigReadMode && isNameDuplicated)
        {
            MsgBox.Show(XLator.XL("Str.Warning"), string.Format(XLator.XL("Warn.ConfigExists"), newMapName), this);
            mImportedFileViewDG.SelectedCellsChanged += GridSelectedCellsChanged;
            return;
        }

        // Sync(true) runs before the write; Sync(false) runs only after a successful write.
        Program.Config.Sync(true);

        Program.MappedCustomFields = mCombiPair
            .Where(x => Program.Customs.Contains(x.Key))
            .Select(x => x.Key)
            .ToList();

        int customCount = Program.MappedCustomFields.Count();

        // Counts mapped non-custom pairs plus unmapped optional fields. For example, 5 pairs with
        // 1 custom and 2 optional fields left unmapped gives 5 - 1 + 2 = 6, which is Complete; any
        // other total is Short.
        Program.ESchema = (mCombiPair.Count - customCount + optionCount == 6) ? ESchemaFlag.Complete : ESchemaFlag.Short;

        // This is the same dictionary object that is stored in the map below.
        Program.MapKVPairs = mCombiPair;

        JobSpreadSheetMap jsm = new()
        {
            Name = newMapName,
            ImportType = EImportType.JobOrder,
            SchemaFlag = Program.ESchema,
            KVPairs = mCombiPair
        };

        // With no map data a new container holds the new map. In edit mode the stored entry with
        // the saved name is updated and jsm is not used. Otherwise the new map is appended.
        if (mapData is null)
        {
            mapData = new()
            {
                FileVersion = Program.MapVersion,
                Maps = []
            };
            mapData.Maps.Add(jsm);
        }
        else if (mSavedMap is not null)
        {
            var prevMap = mapData.Maps.Where(x => x.Name == mSavedMap.Name).FirstOrDefault();

            prevMap.KVPairs = mCombiPair;
            prevMap.SchemaFlag = Program.ESchema;
        }
        else
        {
            mapData.Maps.Add(jsm);
        }

        string json = JsonSerializer.Serialize(mapData);
        string mapPath = System.IO.Path.Combine(Program.Config.Roaming, "mapping.json");

        // Item2 gives the column names in order. ToTable(false, names) returns a new table with
        // only those columns in that order, keeping duplicate rows.
        var orderedResult = Program.GetOrderedResult();

        mData.SetColumnsOrder(orderedResult.Item2.ToArray());
        mData = mData.DefaultView.ToTable(false, orderedResult.Item2.ToArray());

        // The write is tried six times (i from 0 to 5) with no delay between tries. At i = 6 an
        // error naming the path is shown and the dialog stays open.
        for (int i = 0; ; i++)
        {
            if (i > 5)
            {
                string warningMsg = $"{XLator.XL("Err.ConfigUpdateFailure")}\n{Program.Config.Roaming}\\mapping.json";
                MsgBox.Show(XLator.XL("Str.Warning"), warningMsg, this);
                mImportedFileViewDG.SelectedCellsChanged += GridSelectedCellsChanged;
                return;
            }

            // An exception from the write or from Sync(false) moves on to the next try.
            try
            {
                System.IO.File.WriteAllText(mapPath, json);
                Program.Config.Sync(false);
                break;
            }
            catch { continue; }
        }

        // A successful save closes the dialog through Exit.
        Exit();
        return;
    }

    /// <summary>
    /// A 16 by 16 image of the named PNG from the Img resources, with a 12-unit margin left and
    /// right.
    /// </summary>
    private static Image GetUIIcon(string name)
    {
        Image img = GetImage($"{name}.png", 16, 16);
        img.Margin = new(12, 0, 12, 0);

        return img;
    }

    private static Image GetImage(string path, double width = 600, double height = 500)
    {
        return new Image()
        {
            Source = GetImageSource(path),
            Stretch = Stretch.Uniform,
            Height = height,
            Width = width,
        };
    }

    /// <summary>
    /// The pack URI resolves the Img folder in the application's resources. IgnoreImageCache
    /// bypasses cached copies, and OnLoad loads the whole image at EndInit.
    /// </summary>
    private static BitmapSource GetImageSource(string name)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new($"pack://application:,,,/Img/{name}", UriKind.Absolute);
        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        // Cache the image in memory at original resolution
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();

        return bmp;
    }

    /// <summary>
    /// The background is tiled at native size: the viewport is one image in absolute pixel units,
    /// and Stretch.None keeps each tile unscaled.
    /// </summary>
    private static ImageBrush GetDialogBgrd()
    {
        var imgSrc = GetImageSource("dlgbgrd.png");
        return new ImageBrush(imgSrc)
        {
            Stretch = Stretch.None,
            TileMode = TileMode.Tile,
            Viewport = new(0, 0, (int)imgSrc.PixelWidth, (int)imgSrc.PixelHeight),
            ViewportUnits = BrushMappingMode.Absolute
        };
    }
}
