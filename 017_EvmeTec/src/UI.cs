/*
 * Builds three WPF dialogs for saving a sheet-metal part, saving an assembly, and checking an
 * assembly's feasibility. They read part data through FenmeFen and write the user's choices back
 * into FenmeFen's static settings. Each dialog follows the same order: a static Run method builds
 * the window, shows it modally, then reads the controls that the constructor stored in static
 * fields. Part details come from FenmeFen.FetchPartDetails, which changes shared state. That is
 * why the dialogs call it once per part or configuration, just before reading PartMaterial,
 * MaterialName or Revision.
 */
using Dradetor.API.CAD;
using Dradetor.API.WPF;
using static EvmeTec.FenmeFen;
using SldWorks;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

namespace EvmeTec
{
    public class UI
    {
        /// <summary>
        /// These shorthand properties shorten the many left-aligned and auto-scrollbar settings
        /// used by the dialogs below.
        /// </summary>
        public static HorizontalAlignment HLeft => HorizontalAlignment.Left;
        public static ScrollBarVisibility SBAuto => ScrollBarVisibility.Auto;

        /// <summary>
        /// This dialog lists every configuration of one part. Each row has a check box, a material
        /// picker and a revision. Run collects the checked rows as configuration and material
        /// pairs.
        /// </summary>
        public class SavePartDlg : PXWindow
        {
            /// <summary>
            /// These fields are static so that the constructor's event handlers can reach the
            /// controls and Run can read the rows after the window closes. A newer dialog replaces
            /// them.
            /// </summary>
            private static ListView PartListView;
            private static TextBox SearchBox;
            /// <summary>
            /// This is the cell template for the first column: a check box bound to the row's
            /// IsSelected. IsChecked binds two-way by default, so ticking a row updates its
            /// ConfigInfo directly.
            /// </summary>
            string xamlTemplate = @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><CheckBox IsChecked=""{Binding Path=IsSelected}""/></DataTemplate>";
            /// <summary>
            /// This is the cell template for the material column: a combo box listing
            /// Material.PXMaterialList, with its SelectedValue bound to Material.SelIndex.
            /// </summary>
            string xamlTemplate1 = @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><ComboBox Width=""150"" SelectedValue=""{Binding Path=Material.SelIndex}"" ItemsSource=""{Binding Path=Material.PXMaterialList}"" /></DataTemplate>";
            /// <summary>
            /// These are the rows for all configurations of the part. The search filter builds its
            /// subsets from this list, and Run reads IsSelected and Material from it after the
            /// dialog closes.
            /// </summary>
            private static List<ConfigInfo> ConfigInfos;
            /// <summary>
            /// This is a plain row object with no change notification. Code that changes a property
            /// must refresh the list view before the grid shows the new value.
            /// </summary>
            private class ConfigInfo
            {
                public string Configuration { get; set; }
                public Materials Material { get; set; }
                public bool? IsSelected { get; set; }
                public string Revision { get; set; }

                public class Materials
                {
                    public List<string> PXMaterialList { get; set; }
                    /// <summary>
                    /// This holds the chosen list entry itself, not a position. The ComboBox
                    /// matches it against PXMaterialList by value.
                    /// </summary>
                    public string SelIndex { get; set; }

                    public Materials(List<string> list, string idx)
                    {
                        PXMaterialList = list;
                        SelIndex = idx;
                    }
                }
            }
            /// <summary>
            /// This builds the layout from top to bottom: part name, search box, configuration
            /// list. The rows are filled before the ListView is created so it opens showing every
            /// configuration.
            /// </summary>
            private SavePartDlg(SheetMetalPart part, (List<string>, int) list)
            {

                base.Init(XLExtensions.XL("SavePart"), EFlag.OkCancel, null);
                StackPanel sp = new()
                {
                    Margin = new(0, 2, 2, 2),
                    HorizontalAlignment = HLeft,
                };
                sp.AddRowEx(XLExtensions.XL("Partname") + ":", Path.GetFileNameWithoutExtension(part.FileName), out TextBlock PartNameColumn, out TextBlock PartNameValue);
                PartNameColumn.TextAlignment = PartNameValue.TextAlignment = TextAlignment.Left;
                PartNameColumn.Width = 100;

                // This resets the shared static list so rows from an earlier dialog are not
                // carried over.
                ConfigInfos = [];

                // The box starts out showing the localized "Search by Configuration" text in gray
                // italics as a placeholder. The focus handlers below add and remove it.
                SearchBox = new TextBox
                {
                    Width = 400,
                    FontSize = 15,
                    Margin = new Thickness(0, 5, 0, 5),
                    HorizontalAlignment = HLeft,
                    Background = Brushes.Transparent,
                    Text = XLExtensions.XL("Search by Configuration"),
                    FontStyle = FontStyles.Italic,
                    Foreground = Brushes.Gray
                };
                // An empty box or the placeholder text shows the full list. Any other text keeps
                // rows whose configuration name starts with it, ignoring case, so "def" matches
                // "Default". ItemsSource is cleared first so the view rebinds to the new list.
                SearchBox.TextChanged += (s, e) =>
                {
                    if(string.IsNullOrEmpty(SearchBox.Text) || SearchBox.Text == XLExtensions.XL("Search by Configuration"))
                    {
                        PartListView.ItemsSource = ConfigInfos;
                        return;
                    }
                    var filteredItems = ConfigInfos.Where(x => x.Configuration.StartsWith(SearchBox.Text, StringComparison.OrdinalIgnoreCase)).ToList<ConfigInfo>();
                    PartListView.ItemsSource = null;
                    PartListView.ItemsSource = filteredItems;
                };
                // On focus, the placeholder is cleared so typing starts in an empty box. That
                // change to empty text makes the TextChanged handler restore the full list.
                SearchBox.GotFocus += (s, e) =>
                {
                    if(SearchBox.Text == XLExtensions.XL("Search by Configuration"))
                    {
                        SearchBox.Text = "";
                        SearchBox.FontStyle = FontStyles.Normal;
                        SearchBox.Foreground = Brushes.Black;
                    }
                };
                // On losing focus, the placeholder comes back only if the box is empty. Any typed
                // search text stays, along with its filter.
                SearchBox.LostFocus += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(SearchBox.Text)) return;
                    SearchBox.Text = XLExtensions.XL("Search by Configuration");
                    SearchBox.FontStyle = FontStyles.Italic;
                    SearchBox.Foreground = Brushes.Gray;
                };
                // The header check box is built in code so it can carry the Tag "select". The
                // click handler uses that tag to tell it apart from the row check boxes.
                DataTemplate template = new();
                FrameworkElementFactory checkBox = new(typeof(System.Windows.Controls.CheckBox));
                checkBox.SetValue(Control.TagProperty, "select");
                // The header starts checked when every configuration is to be saved, matching the
                // rows' starting IsSelected.
                checkBox.SetValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, FenmeFen.DoSaveAllPartConfigs);
                template.VisualTree = checkBox;

                DataTemplate dataTemplate = XamlReader.Load(System.Xml.XmlReader.Create(new System.IO.StringReader(xamlTemplate))) as DataTemplate;
                DataTemplate cmbTemplate = XamlReader.Load(XmlReader.Create(new StringReader(xamlTemplate1))) as DataTemplate;

                GridView view = new();
                // The header check box goes over the row check boxes, so one click can tick or
                // clear the whole visible list.
                GridViewColumn chkBoxColumn = new() { HeaderTemplate = template, CellTemplate = dataTemplate };
                GridViewColumn configColumn = new() { Header = "Configuration", DisplayMemberBinding = new Binding("Configuration") };
                GridViewColumn materialColumn = new() { Header = "Fennoza Material", CellTemplate = cmbTemplate};
                GridViewColumn revColumn = new() { Header = "Revision", DisplayMemberBinding = new Binding("Revision")};
                view.Columns.Add(chkBoxColumn);
                view.Columns.Add(configColumn);
                view.Columns.Add(materialColumn);
                view.Columns.Add(revColumn);

                // A row starts selected if it is the active configuration or if every
                // configuration is to be saved. Material and Revision are placeholders until the
                // loop below fills them.
                part.PartConfigurations.ForEach(x =>
                {
                    ConfigInfos.Add(
                        new ConfigInfo 
                        {
                            IsSelected = x == part.ActiveConfiguration || FenmeFen.DoSaveAllPartConfigs,
                            Configuration = x,
                            Revision = "",
                            Material = new ConfigInfo.Materials(null, "")
                        }
                    );
                });
                // This calls FetchPartDetails once per configuration to read each one's own
                // material and revision. Afterwards the part is left on the last configuration in
                // the list.
                ConfigInfos.ForEach(configInfo =>
                {
                    DoConfigUpdation2(configInfo.Configuration, part, configInfo);
                });
                PartListView = new ListView
                {
                    Width = 400,
                    Height = 200,
                    SelectionMode = SelectionMode.Single, 
                    View = view, 
                    HorizontalAlignment = HLeft,
                };
                PartListView.ItemsSource = ConfigInfos;
                // Selecting a row reloads that configuration's details, which refreshes its
                // Revision. It then puts back the material the row already had, so a choice the
                // user made in the combo box is not reset to the part's stored material.
                PartListView.SelectionChanged += (s, e) =>
                {
                    if (PartListView.ItemsSource != null) {
                        var configInfo = PartListView.SelectedValue as ConfigInfo;
                        if (configInfo == null)
                            return;
                        var material = configInfo.Material;
                        DoConfigUpdation2(configInfo.Configuration, part, configInfo);
                        configInfo.Material = material;
                    }
                };
                // Check box clicks raise the same routed click event that buttons use, and it
                // bubbles up from every cell. A single handler on the ListView therefore catches
                // both header and row clicks.
                PartListView.AddHandler(Button.ClickEvent, new RoutedEventHandler(HeaderButtonHandler));
                void HeaderButtonHandler(object sender, RoutedEventArgs e)
                {
                    var senderObj = e.OriginalSource;
                    if (senderObj is not CheckBox chkbx)
                        return;
                    // Only the header check box carries the "select" tag. Clicks on row check
                    // boxes are already handled by their IsSelected binding and are ignored here.
                    if (chkbx.Tag + "" != "select")
                        return;
                    // This sets only the rows in the current ItemsSource. While a search filter is
                    // active, hidden configurations keep their own selection.
                    PartListView.ItemsSource.OfType<ConfigInfo>().ToList().ForEach(x => x.IsSelected = chkbx.IsChecked);
                    // Refresh is needed because ConfigInfo raises no change notifications, so the
                    // row check boxes would otherwise keep showing their old state.
                    PartListView.Items.Refresh();
                }
                sp.Children.Add(SearchBox);
                sp.Children.Add(PartListView);
                base.Panel.Children.Add(sp);
            }
            /// <summary>
            /// This returns true when the user cancelled. ConfigMaterialKVPair is refilled with the
            /// checked rows either way, so callers should check the return value before using it.
            /// </summary>
            public static bool Run(SheetMetalPart part)
            {
                
                FenmeFen.FetchPartDetails(part.ModelDoc, part.ActiveConfiguration, part);
                var Listpair = FenmeFen.ResolveMaterialAndThickness(part.MaterialName);
                var PXMaterialList = Listpair.Item1;
                var SelIndex = Listpair.Item2;
                // The shared pair list is cleared before the dialog is shown, so it holds only
                // this run's selections.
                FenmeFen.ConfigMaterialKVPair.Clear();
                var savePartDlg = new SavePartDlg(part, (PXMaterialList, SelIndex));
                savePartDlg.ShowDialog();
                // Each checked row adds its configuration name and the material text held in
                // Material.SelIndex, in the order the part listed its configurations.
                foreach(var configInfo in ConfigInfos.Where(x => (bool)x.IsSelected))
                {
                    FenmeFen.ConfigMaterialKVPair.Add((configInfo.Configuration, configInfo.Material.SelIndex));
                }
                return ((SavePartDlg)savePartDlg).Cancelled;
            }
            /// <summary>
            /// This fills one row from the part's stored data. FetchPartDetails sets
            /// FenmeFen.PartMaterial and part.Revision for that configuration.
            /// ResolveMaterialAndThickness then turns the material into a list of choices and a
            /// position.
            /// </summary>
            private void DoConfigUpdation2(string cfg, SheetMetalPart part, ConfigInfo configInfo)
            {
                // FetchPartDetails is given the configuration being shown, so FenmeFen.PartMaterial
                // and part.Revision reflect that configuration; the part object is left on
                // whichever configuration was loaded last.
                FenmeFen.FetchPartDetails(part.ModelDoc, cfg, part);
                var Listpair = FenmeFen.ResolveMaterialAndThickness(FenmeFen.PartMaterial);
                var PXMaterialList = Listpair.Item1;
                var SelIndex = Listpair.Item2;
                // The returned position is shifted up by one before indexing. For example, a
                // returned position of 2 picks entry 3, and -1 picks entry 0.
                configInfo.Material = new ConfigInfo.Materials(PXMaterialList, PXMaterialList[++SelIndex]);
                configInfo.Revision = part.Revision;
            }
        }

        /// <summary>
        /// This dialog summarises an assembly's parts and lists each distinct sheet-metal part
        /// once, with its resolved material and count. Run writes the unit count and the job and
        /// assembly check boxes back into FenmeFen.
        /// </summary>
        public class SaveAssemblyDlg : PXWindow
        {
            /// <summary>
            /// These are static so Run can read the text box and check boxes after ShowDialog
            /// returns.
            /// </summary>
            private static TextBox TxtBx;
            private static CheckBox JobChkBx;
            private static CheckBox AsmChkBx;

            private SaveAssemblyDlg(List<SheetMetalPart> sheetMetalParts, string assyName)
            {

                base.Init(XLExtensions.XL("SaveAssembly"), EFlag.OkCancel, null);

                Dictionary<string, int> smPartQty = [],
                                        nsmPartQty = [];

                // Parts with no file name are skipped. The rest are counted per file name, split
                // into sheet metal and non-sheet metal, so each instance of the same file adds one
                // to that file's count.
                sheetMetalParts.Where(prt => prt.FileName != null).ToList().ForEach(prt =>
                {
                    if (!prt.IsSheetMetalPart)
                    {
                        if (!nsmPartQty.TryAdd(prt.FileName, 1))
                            nsmPartQty[prt.FileName]++;
                        return;
                    }
                    if (!smPartQty.TryAdd(prt.FileName, 1))
                        smPartQty[prt.FileName]++;
                });
                // For example, instances A, A and B give a sheet-metal count of 3 with 2 unique.
                var smPartCount = smPartQty.Values.Sum();
                var nsmPartCount = nsmPartQty.Values.Sum();
                
                StackPanel Spanel = new();

                //======================
                StackPanel FirstPanel = new() { HorizontalAlignment = HLeft, Width = 350 };
                FirstPanel.AddRow(XLExtensions.XL("AssemblyName"), assyName);
                FirstPanel.AddRowEx(XLExtensions.XL("TotalParts"), $"{smPartCount + nsmPartCount}", out _, out _);
                FirstPanel.AddRowEx(XLExtensions.XL("SheetMetalParts"), $"{smPartCount} ({smPartQty.Keys.Count} unique)", out _, out _);
                FirstPanel.AddRowEx(XLExtensions.XL("NonSheetMetalParts"), $"{nsmPartCount} ({nsmPartQty.Keys.Count} unique)", out _, out _);
                // The text box starts at the current AssemblyUnitQty. Run parses it back after the
                // dialog closes.
                FirstPanel.AddRowTx(XLExtensions.XL("ProduceUnits"), $"{FenmeFen.AssemblyUnitQty}", out _, out TxtBx);
                TxtBx.Width = 40;
                Spanel.Children.Add(FirstPanel);
                StackPanel SecondPanel = new () { HorizontalAlignment = HLeft, Height = 250, CanVerticallyScroll = true, };
                DataGrid dG = new DataGrid()
                {
                    VerticalScrollBarVisibility = SBAuto,
                    HorizontalScrollBarVisibility = SBAuto,
                    Margin = new(2, 5, 2, 2),
                    Height = 250,
                    HorizontalGridLinesBrush = Brushes.LightGray,
                    VerticalGridLinesBrush = Brushes.LightGray
                };
                DataTable dt = new DataTable();
                foreach(string col in new[] { XLExtensions.XL("Partname"), XLExtensions.XL("FennozaMaterial"), XLExtensions.XL("Quantity"), XLExtensions.XL("Configuration") })
                {
                    // Every column is read-only text, so the grid only displays the summary.
                    dt.Columns.Add(col, typeof(string)).ReadOnly = true;
                }
                //=================
                foreach (var prt in sheetMetalParts.Where(prt => prt.IsSheetMetalPart && prt.FileName != null))
                {
                    if (!smPartQty.ContainsKey(prt.FileName)) //already processed
                        continue;
                    // The count for the file name goes on the first instance met. Later instances
                    // of the same file are skipped by the check above and keep their own Quantity.
                    prt.Quantity = smPartQty[prt.FileName];
                    FenmeFen.FetchPartDetails(prt.ModelDoc, prt.ActiveConfiguration, prt);
                    var list = FenmeFen.ResolveMaterialAndThickness(prt.MaterialName);
                    var PXMaterialList = list.Item1;
                    var SelIndex = list.Item2;
                    // A non-negative position is shifted up by one, so a returned 2 picks entry 3.
                    // A negative position falls back to entry 0.
                    int idx = SelIndex >= 0 ? ++SelIndex : 0;
                    var row = dt.NewRow();
                    string partName = Path.GetFileNameWithoutExtension(prt.FileName);
                    // The part's MaterialName is overwritten with the resolved list entry, so
                    // later code sees the resolved material rather than the stored one.
                    prt.MaterialName = PXMaterialList[idx];
                    row[0] = partName;
                    row[1] = prt.MaterialName;
                    row[2] = prt.Quantity;
                    row[3] = prt.ActiveConfiguration;
                    dt.Rows.Add(row);
                    // Removing the key is what marks this file as done for the continue check
                    // above.
                    smPartQty.Remove(prt.FileName);
                }
                dG.ItemsSource = dt.AsDataView();
                SecondPanel.Children.Add(dG);
                //=================
                Spanel.Children.Add(SecondPanel);
                Spanel.AddRowCheckBox(XLExtensions.XL("MakeJob"), out JobChkBx);
                Spanel.AddRowCheckBox(XLExtensions.XL("MakeAssembly"), out AsmChkBx);
                base.Panel.Children.Add(Spanel);
            }
            /// <summary>
            /// This returns true when the user cancelled. The unit count and both flags are written
            /// to FenmeFen either way.
            /// </summary>
            public static bool Run(List<SheetMetalPart> sheetMetalParts, string assyName)
            {
                var dialog = new SaveAssemblyDlg(sheetMetalParts, assyName);
                dialog.ShowDialog();
                // If the text is not a whole number, AssemblyUnitQty keeps its previous value.
                if (int.TryParse(TxtBx.Text, out int unitQty))
                    FenmeFen.AssemblyUnitQty = unitQty;
                // An unchecked or indeterminate check box counts as false.
                FenmeFen.MakeAssemblyJob = JobChkBx.IsChecked ?? false;
                FenmeFen.MakeAssembly = AsmChkBx.IsChecked ?? false;
                return dialog.Cancelled;
            }
        }

        /// <summary>
        /// This dialog lists the assembly's distinct sheet-metal parts. When the window loads, it
        /// runs a feasibility check on each one in turn, caches the result panel per file name, and
        /// then rebuilds the grid with a tick or cross column. Selecting a row highlights the
        /// matching component in the assembly and shows the cached panel.
        /// </summary>
        public class ShowAssemblyFeasibilityDlg : PXWindow
        {
            private readonly List<SheetMetalPart> SheetMetals = [];
            /// <summary>
            /// This maps a file name to the feasibility result and the detail panel produced for
            /// it. It is filled by the Loaded handler and read by row selection and BuildDataTable.
            /// </summary>
            private readonly Dictionary<string, (bool, StackPanel)> contentPairs = [];
            private ScrollViewer SCViewer;
            private readonly StackPanel SPPartInfo;
            private readonly DataGrid dG;
            /// <summary>
            /// These are static so Run can read the unit count and the job check box after the
            /// window closes.
            /// </summary>
            private static TextBox TxtBx;
            private static CheckBox ChkBx;
            private ShowAssemblyFeasibilityDlg(List<SheetMetalPart> sheetMetalParts, AssemblyDoc assemblyDoc)
            {
                SCViewer = new ScrollViewer { Width = 400, 
                                            Height = 500, 
                                            VerticalAlignment = VerticalAlignment.Top, 
                                            HorizontalAlignment = HLeft, 
                                            VerticalScrollBarVisibility = SBAuto 
                                        };
                SPPartInfo = new StackPanel() { CanVerticallyScroll = true, CanHorizontallyScroll = true, };
                dG = new()
                {
                    Margin = new(0, 5, 2, 2),
                    Height = 500
                };
                var ptrSW = Process.GetCurrentProcess().MainWindowHandle;
                base.Init(XLExtensions.XL("Assembly Feasibility"), EFlag.OkCancel, null);

                Dictionary<string, int> smPartQty = [],
                                nsmPartQty = [];

                // Counting works as in SaveAssemblyDlg: per file name, split by sheet metal, with
                // no-name parts skipped.
                sheetMetalParts.Where(prt => prt.FileName != null).ToList().ForEach(prt =>
                {
                    if (!prt.IsSheetMetalPart)
                    {
                        if (!nsmPartQty.TryAdd(prt.FileName, 1))
                            nsmPartQty[prt.FileName]++;
                        return;
                    }
                    if (!smPartQty.TryAdd(prt.FileName, 1))
                        smPartQty[prt.FileName]++;
                });

                var smPartCount = smPartQty.Values.Sum();
                var nsmPartCount = nsmPartQty.Values.Sum();
                // The full part list is kept so the Loaded handler and BuildDataTable can walk the
                // same distinct parts.
                SheetMetals = sheetMetalParts;
                StackPanel Spanel = new();

                //======================
                StackPanel FirstPanel = new() { HorizontalAlignment = HLeft, Width = 350 };
                FirstPanel.AddRowEx(XLExtensions.XL("TotalParts"), $"{smPartCount + nsmPartCount}", out _, out _);
                FirstPanel.AddRowEx(XLExtensions.XL("SheetMetalParts"), $"{smPartCount} ({smPartQty.Keys.Count} unique)", out _, out _);
                FirstPanel.AddRowEx(XLExtensions.XL("NonSheetMetalParts"), $"{nsmPartCount} ({nsmPartQty.Keys.Count} unique)", out _, out _);
                FirstPanel.AddRowTx(XLExtensions.XL("ProduceUnits"), $"{FenmeFen.AssemblyUnitQty}", out _, out TxtBx);
                TxtBx.Width = 40;
                Spanel.Children.Add(FirstPanel);
                StackPanel SecondPanel = new () 
                { 
                    Orientation = Orientation.Vertical, 
                    VerticalAlignment = VerticalAlignment.Top, 
                    HorizontalAlignment = HLeft, 
                    MinHeight = 250, 
                    CanVerticallyScroll = true 
                }; 
                dG.VerticalScrollBarVisibility = SBAuto;
                dG.HorizontalScrollBarVisibility = SBAuto;
                dG.HorizontalGridLinesBrush = Brushes.LightGray;
                dG.VerticalGridLinesBrush = Brushes.LightGray;

                DataTable dt = new DataTable();
                foreach (string col in new[] { XLExtensions.XL("Partname"), XLExtensions.XL("FennozaMaterial"), XLExtensions.XL("Quantity"), XLExtensions.XL("Configuration"), XLExtensions.XL("Feasible Status") })
                {
                    dt.Columns.Add(col, typeof(string)).ReadOnly = true;
                }
                // Rows are built in the same DistinctBy and Where order that the Loaded handler
                // uses later. Row i therefore always matches the i-th part checked.
                foreach (var prt in sheetMetalParts.DistinctBy(x => x.FileName).Where(prt => prt.IsSheetMetalPart && prt.FileName != null))
                {
                    if (!smPartQty.ContainsKey(prt.FileName)) //already processed
                        continue;
                    prt.Quantity = smPartQty[prt.FileName];
                    FenmeFen.FetchPartDetails(prt.ModelDoc, prt.ActiveConfiguration, prt);
                    var list = FenmeFen.ResolveMaterialAndThickness(prt.MaterialName);
                    var PXMaterialList = list.Item1;
                    var SelIndex = list.Item2;
                    int idx = SelIndex >= 0 ? ++SelIndex : 0;
                    var row = dt.NewRow();
                    string partName = Path.GetFileNameWithoutExtension(prt.FileName);
                    prt.MaterialName = PXMaterialList[idx];
                    row[0] = partName;
                    row[1] = prt.MaterialName;
                    row[2] = prt.Quantity;
                    row[3] = prt.ActiveConfiguration;
                    // This is a placeholder status. BuildDataTable replaces the whole table once
                    // every part has been checked.
                    row[4] = "Importing Part";
                    dt.Rows.Add(row);
                    smPartQty.Remove(prt.FileName);
                }
                dG.ItemsSource = dt.AsDataView();
                // The checks start only after the window is loaded, so the grid and panel already
                // exist when they run.
                base.Loaded += ShowAssemblyFeasibilityDlg_Loaded;
                // Any exception in here is caught and ignored. A row whose part or component
                // cannot be found just leaves the info panel unchanged.
                dG.SelectionChanged += (s, e) =>
                {
                    try
                    {
                        if ((s as DataGrid).SelectedItem == null)
                            return;
                        var selectedRow = ((DataRowView)(s as DataGrid).SelectedItem).Row;
                        if (selectedRow == null)
                            return;
                        // The part is found by the file whose name without extension equals the
                        // row's part name.
                        SheetMetalPart prt = sheetMetalParts.DistinctBy(x => x.FileName).Where(x => Path.GetFileNameWithoutExtension(x.FileName) == $"{selectedRow[0]}").FirstOrDefault();
                        // The selected part's document is matched by comparing its file name
                        // without extension to the row's first column.
                        prt.ModelDoc.SelectByName(0, Path.GetFileName(prt.FileName));
                        var component = (System.Collections.IEnumerable)assemblyDoc.GetComponents(false);
                        Component2 componentToSelect = null;
                        // Every component is deselected first, so only the matching one ends up
                        // selected.
                        foreach (Component2 cmp in component)
                            ((Component2)cmp).DeSelect();
                        foreach(Component2 cmp in component)
                        {
                            // The first component whose file path equals the part's document
                            // is selected; the part's file name points at its saved copy.
                            if(string.Equals(cmp.GetPathName(), prt.ModelDoc.GetPathName(), StringComparison.OrdinalIgnoreCase))
                            {
                                componentToSelect = cmp;
                                break;
                            }
                        }
                        ((Component2)componentToSelect).Select2(true, -1);
                        // Select2 with true adds the matched component to the now-empty selection.
                        // The panel is then swapped for the part's cached result, or left empty if
                        // that part has not been checked yet.
                        SPPartInfo.Children.Clear();

                        if (contentPairs.TryGetValue(prt.FileName, out var VALPair))
                            SPPartInfo.Children.Add((VALPair.Item2));

                    }
                    catch (Exception)
                    {
                    }

                };

                SecondPanel.Children.Add(dG);
                SCViewer.Content = SPPartInfo;
                SecondPanel.Children.Add(SCViewer);

                Spanel.Children.Add(SecondPanel);
                Spanel.AddRowCheckBox(XLExtensions.XL("MakeAssemblyJob"), out ChkBx);
                base.Panel.Children.Add(Spanel);
                
            }

            /// <summary>
            /// This posts the checking loop to the dispatcher, so it runs on the UI thread after
            /// loading finishes.
            /// </summary>
            private async void ShowAssemblyFeasibilityDlg_Loaded(object sender, RoutedEventArgs e)
            {
                await base.Dispatcher.BeginInvoke( 
                    new Action(() =>
                    {
                        int i = 0;
                        foreach (var sheetmetal in SheetMetals.DistinctBy(x => x.FileName).Where(prt => prt.IsSheetMetalPart && prt.FileName != null))
                        {
                            // Setting SelectedIndex fires the grid's SelectionChanged handler.
                            // That highlights the part's component in the assembly before its
                            // check runs. Its cached panel is not there yet, so the info panel is
                            // cleared.
                            dG.SelectedIndex = i++;
                            // Run2 reports its result through AddinFeasibilityDlg's PartFS and
                            // SPPair, which are read straight after each call before the next part
                            // overwrites them.
                            AddinFeasibilityDlg.Run2(sheetmetal);
                            var (isFeasible, _) = AddinFeasibilityDlg.PartFS;
                            var panel = AddinFeasibilityDlg.SPPair;
                            // TryAdd keeps the first result for a file name, so a repeated name
                            // never replaces a cached panel.
                            contentPairs.TryAdd(sheetmetal.FileName, (isFeasible, panel));
                            SPPartInfo.Children.Clear();
                            SPPartInfo.Children.Add(panel);
                            
                            this.InvalidateVisual();
                        }
                        // Once every part has a result, the grid is replaced by a table that has
                        // the feasibility column.
                        BuildDataTable();
                    }), System.Array.Empty<object>());
            }
            /// <summary>
            /// This rebuilds the grid from the distinct sheet-metal parts, using the Quantity and
            /// MaterialName the constructor set. It shows a tick or cross for parts in
            /// contentPairs, and leaves the cell empty for parts with no result.
            /// </summary>
            public void BuildDataTable()
            {
                DataTable dt1 = new DataTable();
                foreach (string col in new[] { XLExtensions.XL("Partname"), XLExtensions.XL("FennozaMaterial"), XLExtensions.XL("Quantity"), XLExtensions.XL("Configuration"), XLExtensions.XL("Is Feasible") })
                {
                    dt1.Columns.Add(col, typeof(string)).ReadOnly = true;
                }
                foreach (var prt in SheetMetals.DistinctBy(x => x.FileName).Where(prt => prt.IsSheetMetalPart && prt.FileName != null))
                {
                    var row = dt1.NewRow();
                    string partName = Path.GetFileNameWithoutExtension(prt.FileName);
                    row[0] = partName;
                    row[1] = prt.MaterialName;
                    row[2] = prt.Quantity;
                    row[3] = prt.ActiveConfiguration;
                    string feasibility = "";
                    if (contentPairs.TryGetValue(prt.FileName, out var VALPair))
                    {
                        feasibility = contentPairs[prt.FileName].Item1 ? "✔" : "✘";
                    }
                    row[4] = feasibility;
                    dt1.Rows.Add(row);
                }
                // ItemsSource is cleared before the new view is set, so the grid rebuilds its
                // columns for the new table.
                dG.ItemsSource = null;
                dG.ItemsSource = dt1.AsDataView();
                dG.Items.Refresh();
            }
            /// <summary>
            /// This returns true when the user cancelled. The unit count and MakeAssemblyJob are
            /// written to FenmeFen either way.
            /// </summary>
            public static bool Run(List<SheetMetalPart> sheetMetalParts, AssemblyDoc assemblyDoc)
            {
                
                var dialog = new ShowAssemblyFeasibilityDlg(sheetMetalParts, assemblyDoc);
                dialog.ShowDialog();
                // If the text is not a whole number, AssemblyUnitQty keeps its previous value.
                if (int.TryParse(TxtBx.Text, out int unitQty))
                    FenmeFen.AssemblyUnitQty = unitQty;
                FenmeFen.MakeAssemblyJob = ChkBx.IsChecked ?? false;
                return dialog.Cancelled;
            }
        }
    }
}
