/*
 * A settings window whose pages are picked from a command panel: machine routing, sheet and
 * material stock, users, and a settings tree. The Mode property drives the window. Setting it
 * stores the page in static sCmd, commits any open sheet edit and rebuilds Panel through MountUI.
 * On the sheet page, a tree of materials and thickness/raw-material nodes filters a wrap panel of
 * SheetTile views. Selecting a tile loads it into a property editor, and StopEditing writes the
 * edited values back into the sheet and records the changed data kind in mChanged. Those flags are
 * acted on in OnClosed, and before material or CAM-setting file transfers, through
 * ApplyMaterialChanges; static [PStatic] fields carry page, sort, filter, zoom and last selection
 * into later instances.
 */
using Dradetor.Controls;
using Dradetor.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using static Dradetor.SheafPanel;
using EGrain = Flux.API.EGrain;

#nullable disable
#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0168 // Variable is declared but never used
namespace Dradetor {
   ///  ##################################################################################################################
   /// <summary></summary>
   [PStatic]
   public class FactoryDlg : PXWindow {
      /// <summary>
      /// The window is made topmost only when the current top window's title is "DradetorAddin".
      /// Mounting waits for Loaded, where Mode is assigned from sCmd, so the first page is the last
      /// one used or the one passed to the command overload.
      /// </summary>
      public FactoryDlg() {
         if (PX.TopWindow?.Title == "DradetorAddin") Topmost = true;

         Init(XLator.XL(Str.FACTORY), EFlag.Help | EFlag.LegacyFont | EFlag.Trim | EFlag.AtMouse);

         // This two-entry list lasts only until Loaded, because MountUI calls SetCmds, which
         // replaces it with the permission-based list.
         CmdPanel.SetCmds([ECmd.Routing, ECmd.SheetMat]);
         Loaded += (a, b) => {
            Mode = sCmd;
            SheetSelectionWidget.Attach(mWrap);
         };
      }

      /// <summary>
      /// Writes cmd into static sCmd before Loaded fires, so the Loaded handler mounts that page;
      /// SetCmds later replaces the single-entry command list.
      /// </summary>
      public FactoryDlg(ECmd cmd) : this() {
         CmdPanel.SetCmds([sCmd = cmd]);
      }

      /// ==========================================================================================
      protected override void OnClosed(EventArgs e) {
         // Machine change handlers are detached before anything is saved. Machines are saved only
         // when OnMachineChanged flagged them.
         UnwatchMachines();

         if (mChanged.HasFlag(EFactoryData.Machine)) Machine.SaveAll();
         // Material, sheet and remnant changes are applied only when this sheet permission check
         // passes; otherwise the flags in mChanged are left unused.
         if (Vault.CheckPermissions(EFactoryData.Sheet, true)) ApplyMaterialChanges();

         // The settings panel exists only if the CAMSettings page was opened. It is saved only
         // when modified and permitted, and each distinct event it collected is passed to
         // DB.FireEvent once.
         if (mSheafEdit?.Modified == true && Vault.CheckPermissions(EFactoryData.CAMSettings)) {

            PX.SaveSettings();

            mSheafEdit.DBEvents.Select(x => x.Value).Distinct().ForEach(ev => DB.FireEvent(ev));
         }

         base.OnClosed(e);
      }

      /// -----------------------------------------
      private void ApplyMaterialChanges() {
         if (mRMPropEdit != null) mRMPropEdit.Child = null;
         StopEditing();

         if (mChanged.HasFlag(EFactoryData.Mtl)) {
            Material.SaveAll();
            mChanged &= ~EFactoryData.Mtl;
         }

         if (mChanged.HasFlag(EFactoryData.Sheet)) {

            // Sheets created by AddNewSheet exist only in mSheets and mAdded until here; they are
            // appended to Sheet.All and the pending list is emptied.
            if (!mAdded.IsBlank()) {
               Sheet.All.AddRange(mAdded);
               mAdded.Clear();
            }
            Sheet.StopEditing(true);
            mChanged &= ~EFactoryData.Sheet;
         }
         if (mChanged.HasFlag(EFactoryData.Remnant)) {
            Remnant.RemStopEditing(true);
            mChanged &= ~EFactoryData.Remnant;
         }
      }

      #region PROPERTIES
      /// <summary>
      /// Reads the panel's current selection but writes both the panel and static sCmd, so the page
      /// carries over to the next instance. Every assignment remounts, even when the value is
      /// unchanged.
      /// </summary>
      private ECmd Mode {
         get => CmdPanel.SelectedCmd;
         set {
            CmdPanel.SelectedCmd = sCmd = value;
            StopEditing();
            MountUI();
         }
      }

      /// <summary>
      /// Reassigning the same tile is ignored. Otherwise the old tile loses its highlight, and a
      /// non-null tile is loaded into the editor before it is highlighted. Assigning null only
      /// clears the highlight; it does not commit edits.
      /// </summary>
      public SheetTile Selected {
         get => mSelected;
         set {
            if (mSelected == value) return;
            if (mSelected != null) mSelected.Selected = false;
            mSelected = value;
            if (mSelected != null) {
               StartEditing(mSelected.Sheet);
               mSelected.Selected = true;
            }
         }
      }
      #endregion

      #region UI

      /// ----------------------------------------
      private void MountUI() {
         // Removing before adding keeps a single MouseDown subscription however often the page is
         // remounted.
         MouseDown -= OnMouseDown;
         MouseMove -= OnMouseMove;
         MouseDown += OnMouseDown;

         // SetCmds refreshes the permitted command list and can reassign Mode when the current
         // page is no longer permitted.
         SetCmds();
         Panel.SetMargin(0);
         Panel.Children.Clear();

         // A mode without a branch here leaves the panel empty.
         if (Mode == ECmd.Routing) MountRoutingUI();
         else if (Mode == ECmd.SheetMat) MountSheetUI();
         else if (Mode == ECmd.User) Panel.Add(new UserPanel());
         else if (Mode == ECmd.CAMSettings) {
            // The settings panel is created once per window and reused, so its Modified state and
            // collected events persist across page switches until OnClosed reads them.
            mSheafEdit ??= new SheafPanel(PX.Settings, 38, null) { StartAt = typeof(EnvSettings) };
            Panel.Add(mSheafEdit);
         }
      }

      /// ================================================================
      private void MountRoutingUI() {
         // The previous routing view is unsubscribed before a new one is built from
         // Routing.Create(), so a discarded view no longer reaches OnRouteUIEvent.
         if (mRouteUI != null) mRouteUI.EventFired -= OnRouteUIEvent;

         // WatchMachines detaches before attaching, so remounting does not stack OnMachineChanged
         // on a machine.
         WatchMachines();
         SetCmds();

         mRouteUI = new RoutingUI(Routing.Create());
         mRouteUI.EventFired += OnRouteUIEvent;

         var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = Geo.Thk(6, 0, 0, 0) };
         Panel.Add(stack);

         var button = PXWindow.MakeButton(XLator.XL(Str.IMPORT_EXPORT));
         button.MinWidth = 100;
         stack.Add(button);
         // Without the CAMPro license the button stays visible but disabled and gets a tooltip.
         if (!Lic.CAMPro) {
            button.IsEnabled = false;
            button.SetTooltip(XLator.XL(Str.PRO_FEATURE, Str.PRODUCT_NAME_CAM));
         }
         // Each command delegate in this class takes a bool. The handlers treat false as a query,
         // returning whether the action is available, and true as the action itself.
         button.Command = new RelayCommand(x => DoExportImportMachineData(x));

         button = PXWindow.MakeButton(XLator.XL(Str.TURRETS));
         button.MinWidth = 100;
         stack.Add(button);
         button.Command = new RelayCommand(x => DoEditTurrets(x));

         Panel.Add(new ScrollViewer { Content = mRouteUI, Focusable = false, Margin = Geo.Thk(5) });

         PreviewMouseMove += OnMouseMove;
      }

      /// ---------------------
      bool DoEditTurrets(bool execute) {
         if (!execute) return true;
         var res = PX.RunDialog(new EditTurretDlg());
         // Turrets are saved when the turret dialog returns true and reloaded otherwise, so the
         // stored state follows the dialog's outcome.
         if (res) Turret.Save();
         else Turret.Reload();
         return res;
      }

      /// ---------
      bool DoExportImportMachineData(bool execute) {
         if (!execute) return true;
         // Without the machine permission only export is offered; with it, import and reset are
         // offered too.
         var tag = Vault.CheckPermissions(EFactoryData.Machine)
            ? UI.PickOne(EGTag.ExportCADRoute, EGTag.ImportCADRoute, EGTag.ResetCADRoutes)
            : UI.PickOne(EGTag.ExportCADRoute);
         // EGTag.None is the cancelled pick; nothing happens.
         if (tag == EGTag.None) return false;
         // Reset asks for confirmation and never opens a file dialog.
         if (tag == EGTag.ResetCADRoutes) {
            if (!MsgBox.Ask(XLator.XL(Str.RESET_ROUTES), XLator.XL(Str.RESET_ROUTES_MSG))) return false;
            CADRoute.Reset();
            return true;
         }
         // The file dialog mode is computed from the tag's numeric value, so these EGTag members
         // must keep their positions relative to FileDialog.Mode. The second argument is a fixed
         // prefix plus the tag name, giving each operation its own key.
         var path = new FileDialog((FileDialog.Mode)((int)tag - 286), "PX.FactoryDlg.DoExportImportPartRoute." + tag.ToString()) {
            Filters = ["CSV Files|*.csv"]
         };
         if (!path.Run(this)) return false;
         // A failed export falls through to return false without a message. Import returns its own
         // result.
         if (tag == EGTag.ExportCADRoute) {
            if (CADRoute.Export(path.FileName)) {
               BA.Out(EOut.MsgBox, XLator.XL(Str.EXPORT_ROUTES_SUCCESS, path.FileName));
               return true;
            }
         } else if (tag == EGTag.ImportCADRoute) {
            return CADRoute.Import(path.FileName);
         }
         return false;
      }

      /// ---------------------
      void SetCmds() {
         // Routing, SheetMat and CAMSettings are always listed; User and Settings depend on
         // permissions. If the current Mode is missing from the list, Mode falls back to the first
         // entry, Routing, and that assignment remounts the page.
         var cmds = new List<ECmd> { ECmd.Routing, ECmd.SheetMat };
         if (Vault.CheckPermissions(EPermit.Editing)) cmds.Add(ECmd.User);
         if (Vault.CheckPermissions(EPermit.Security)) cmds.Add(ECmd.Settings);
         cmds.Add(ECmd.CAMSettings);
         CmdPanel.SetCmds(cmds.ToArray());
         if (!cmds.Contains(Mode)) Mode = cmds.FirstOrDefault();
      }


      void OnMouseDown(object sender, MouseButtonEventArgs e) {
         // The flag is cleared just before the call, so a mouse press always clears both the
         // tooltip source and Hub.Selection.
         mMouseHandled = false;
         KillInspectors();
      }


      void OnMouseMove(object sender, MouseEventArgs e) {
         // Each move clears the flag and hands KillTooltip to Act.Delay with 1500. If a station
         // hover sets mMouseHandled before it runs, the tooltip is kept.
         mMouseHandled = false;
         Act.Delay(KillTooltip, 1500);
      }



      void KillTooltip() => KillInspectors(true);
      void KillInspectors() => KillInspectors(false);

      /// -------------------------------
      void KillInspectors(bool iOnlyTooltip) {
         // mMouseHandled is set by OnRouteUIEvent, so a hovered or clicked station keeps its
         // tooltip and selection. The tooltip-only variant stops before clearing Hub.Selection.
         if (mMouseHandled) return;
         Glob.ToolTipSrc = null;
         if (iOnlyTooltip) return;
         Hub.Selection = null;
      }

      /// ===================================
      private void MountSheetUI() {

         Panel.SetMargin(6);

         // The sheet list is loaded once and cached. Callers set mSheets to null so that the next
         // mount reloads it.
         if (mSheets == null) {
            mSheets = Sheet.GetAll().ToList();
         }

         // A new tree is built on every mount; the selection it shows comes from mLastSelected in
         // MakeTree.
         mTree = new TreeView { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = Geo.Thk(0, 0, 15, 0) };
         FocusManager.SetIsFocusScope(mTree, true);

         var worksheetPanel = new DockPanel();
         Panel.Add(worksheetPanel, Dock.Left);
         worksheetPanel.Add(MakeTreeCommands());
         mSearchBox = new PXSearchBox {
            MinWidth = 200, BorderThickness = Geo.Thk(1), Margin = Geo.Thk(5, -3, 20, 2), Height = 24
         };
         mSearchBox.TextBox.Prompt = Str.SEARCH;
         mSearchBox.Background = FBrush.CtrlBgrd;
         // The search box is bound to SearchText, whose setter queues MakeTree, so typing rebuilds
         // the tree after a pause.
         mSearchBox.TextBox.DataBind(TextBox.TextProperty, nameof(SearchText), this);
         worksheetPanel.Add(mSearchBox);
         // MakeTree needs both mTree and mSearchBox: it fills the tree and queues focus back to
         // the search box.
         MakeTree();

         worksheetPanel.Add(mTree, Dock.Bottom);
         // When a search leaves no node selected, tiles from the previous view are removed.
         if (mTree.SelectedItem.IsNull() && !mSearchText.IsBlank()) mWrap.Children.Clear();

         Panel.Add(MakeTopPanel());
         Panel.Add(mLabelCount);
         // Both property editors are rebuilt on each mount and start collapsed. StartEditing shows
         // mPropEdit, and the tree selection handler or StartRMEdit shows mRMPropEdit.
         Panel.Add(mPropEdit = MakePropEdit(), Dock.Right);
         Panel.Add(mRMPropEdit = MakeRMPropEdit(), Dock.Right);
         var scrollViewer = new ScrollViewer {
            Content = mWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
         };
         Panel.Children.Add(scrollViewer);
      }

      /// ====================================================================================================
      private Panel MakeTreeCommands() {
         var panel = new DockPanel().SetMargin(1, 1, 20, 6);

         // LblRM is kept so that MakeTree can write the entry count into the heading.
         panel.Add(LblRM = UI.MakeLabel(Str.MATERIALS).SetWeight(FontWeights.SemiBold).SetMargin(2, 0, 8, 0), Dock.Left);

         var btn = new PXButton { Content = XLator.XL(Str.OPTIONS), HorizontalAlignment = HorizontalAlignment.Right }.SetMargin(8, 0, 0, 0);
         panel.Add(btn, Dock.Right);
         btn.Command = new RelayCommand(DoRunViewOptions);


         return panel;
      }

      /// ------------------------------------------------------
      private bool DoRunViewOptions(bool exec) {
         if (!exec) return true;
         // The last menu entry toggles: while all materials are shown it offers ShowUsedMaterials,
         // otherwise ShowAllMaterials.
         EGTag tag = UI.PickOne(new List<EGTag> { EGTag.ExpandAll, EGTag.CollapseAll, EGTag.Separator, sAllMaterials ? EGTag.ShowUsedMaterials : EGTag.ShowAllMaterials });
         if (tag == EGTag.None) return false;

         if (tag == EGTag.ExpandAll || tag == EGTag.CollapseAll) {
            foreach (TreeViewItem item in mTree.Items) {
               item.IsExpanded = tag == EGTag.ExpandAll;
               foreach (TreeViewItem itemChild in item.Items) {
                  item.IsExpanded = tag == EGTag.ExpandAll;
               }
            }
         } else if (tag == EGTag.ShowAllMaterials || tag == EGTag.ShowUsedMaterials) {
            // The scope is stored in static sAllMaterials and the whole page is remounted, which
            // runs MakeTree again with the new scope.
            sAllMaterials = tag == EGTag.ShowAllMaterials;
            StopEditing();
            MountUI();
         }
         return false;
      }

      /// ------------------------------------
      private void MakeTree() {

         // The rebuild starts from an empty tree. topMaterial tracks the material of the current
         // top node; lastThicknessVal and lastThickness hold the previous entry's thickness and
         // raw-material name.
         mTree.Items.Clear();

         var allMaterials = sAllMaterials;

         var topMaterial = (Material)null;
         var lastThickness = "";
         var lastThicknessVal = -1.0F;

         TreeViewItem tvNode = null;
         TreeViewItem tvSelect = null;

         // create a list of materials with attached sheets
         var matlSheets = new List<(string matName, float mtlThickness, string rmName, bool isSheet, Material material)>();
         // Every cached sheet adds an entry flagged isSheet = true, with its material looked up by
         // name.
         matlSheets.AddRange(mSheets.Select(y => (y.Material, y.Thickness, y.RM, true, Material.Find(y.Material))));

         // In all-materials mode, raw materials not already covered by a sheet with the same
         // material, raw-material name and thickness are added as isSheet = false entries.
         // Materials without raw materials get a placeholder with thickness -1, so they appear as
         // childless top nodes.
         if (allMaterials) {
            var allRawMaterials = Material.GetAll().SelectMany(m => m.RawMaterials)
                .Select(rm => RawMaterial.Find(rm.Name))
                .Where(rm => rm?.Matl != null && matlSheets.Any(s => s.material == rm.Matl && s.rmName == rm.Name && s.mtlThickness.EQ(rm.Thickness)) == false)
                .Select(rm => (rm.Matl.Name, rm.Thickness, rm.Name, false, rm.Matl));
            matlSheets.AddRange(allRawMaterials);

            // add materials with no raw materials and any sheets for this material
            Material.GetAll().Where(x => x.RawMaterials.IsBlank()).ForEach(y => matlSheets.Add((y.Name, -1.0F, "", false, y)));
         }

         // filter material/sheets with search text
         var searchText = SearchText.Trim();
         // An entry is kept when its material name, formatted thickness and raw-material name,
         // joined with spaces as they are displayed, contain the search text; a search for a
         // thickness value therefore matches.
         if (!searchText.IsBlank()) {
            // search into render format to include thickness
            matlSheets = matlSheets.Select(x => (str: $"{x.matName} {x.mtlThickness.ToSThk()} {x.rmName}", obj: x)).Where(x => x.str.ContainsIC(searchText)).Select(x => x.obj).ToList();
         }

         // iTreeKnt sums the distinct entries of every group, placeholders included, and is shown
         // beside the Materials heading.
         int iTreeKnt = 0;
         // group by matrial then sort, skip if blank
         foreach (var matlGroup in matlSheets.Distinct().GroupBy(x => x.material)) {
            // Within a material, sheet-backed entries come before raw-material-only ones, and only
            // then are entries ordered by thickness and name. For example, sheets at 2.0 and 1.0
            // plus an unused raw material at 1.5 give the child order 1.0, 2.0, 1.5.
            var sheets = matlGroup.OrderByDescending(o => o.isSheet).ThenBy(o => o.material?.Name).ThenBy(o => o.mtlThickness).ThenBy(x => x.rmName).ToList();


            iTreeKnt += sheets.Count;
            foreach (var x in sheets) {
               // A change of material first writes the finished node's child count into its
               // header, then starts a new node tagged with the material name.
               if (x.material != topMaterial) {
                  if (tvNode != null) {
                     if (topMaterial != null && tvNode.Items.Count > 0) {
                        tvNode.Header = Markdown.Render(($"{topMaterial.Name}  `{tvNode.Items.Count}`")); // append count of sheets
                     }
                  }

                  topMaterial = x.material;
                  // An entry with a null material starts no node.
                  if (topMaterial == null) continue;

                  tvNode = new TreeViewItem {
                     Header = topMaterial.FName
                  };
                  mTree.Items.Add(tvNode);
                  // Resetting the tracker to -1 makes the first thickness of each material always
                  // produce a child.
                  lastThicknessVal = -1;
                  tvNode.Tag = topMaterial.Name;

                  // A material node matching the remembered key becomes the selection candidate
                  // and is expanded.
                  if (mLastSelected == topMaterial.Name) {
                     tvSelect = tvNode;
                     tvNode.IsExpanded = true;
                  }
               }


               // add sheets if changed
               if (!x.mtlThickness.EQ(lastThicknessVal) || x.rmName != lastThickness) {
                  // Placeholder entries stop here, which leaves their material node without
                  // children.
                  if (x.mtlThickness == -1.0F) {
                     continue;
                  }
                  // The tuple's ToString is the key compared with mLastSelected, the same form
                  // SetSelected and AddNewMaterial store. For example, a tuple of Steel, 2 and RM1
                  // prints as "(Steel, 2, RM1)".
                  var tuple = new Tuple<string, float, string>(x.matName, lastThicknessVal = x.mtlThickness, lastThickness = x.rmName);
                  // Flag 0 marks a sheet-backed entry and flag 1 a raw-material-only one; Render
                  // passes flag == 1 on to ToSThk.
                  var node = MakeNode(tuple, x.isSheet ? 0 : 1);
                  tvNode.Items.Add(node);
                  if (mLastSelected == tuple.ToString()) {
                     tvSelect = node;
                     tvNode.IsExpanded = true;
                  }
               }
            }
         }

         // either select last selected sheet or first sheet
         if (tvSelect == null) {
            // Without a remembered match, the first material node is expanded and its first child
            // is chosen. RefreshSheets runs before that choice, so it works from the tree's
            // current selection rather than tvSelect.
            tvSelect = mTree.Items.OfType<TreeViewItem>().FirstOrDefault();
            RefreshSheets();
            if (tvSelect != null) {
               tvSelect.IsExpanded = true;
               if (tvSelect.Items.Count > 0) tvSelect = (TreeViewItem)tvSelect.Items[0];
            }
         }

         // Selecting a thickness node shows the raw-material settings editor, and any other node
         // hides it; either way the tiles are filtered again for the new node.
         mTree.SelectedItemChanged += (s, e) => {
            if (mTree.SelectedItem is TreeViewItem { Tag: Tuple<string, float, string> }) {
               mRMPropEdit.Visibility = Visibility.Visible;
               StartRMEdit();
            } else {
               mRMPropEdit.Visibility = Visibility.Collapsed;
            }
            RefreshSheets();
         };

         // The chosen node is selected only while the search box is empty; selecting it raises
         // SelectedItemChanged. Focus is then handed back to the search box.
         if (tvSelect != null && SearchText.IsBlank())
            PX.After(() => {
               tvSelect.Focus();
               tvSelect.IsSelected = true;
               mSearchBox.TextBox.Focus();
            });

         // The last material node still needs its count header, because the loop writes a count
         // only when the next material begins.
         if (LblRM != null) {
            LblRM.Content = (XLator.XL(Str.MATERIALS) + $"  `{iTreeKnt}`").Render().SetWeight(FontWeights.SemiBold);
            if (tvNode != null && topMaterial != null) {
               tvNode.Header = Markdown.Render($"{topMaterial.Name}  `{tvNode.Items.Count}`"); // append count of sheets
            }
         }
      }

      /// -----------------------------------------------------------------
      private TreeViewItem MakeNode(Tuple<string, float, string> tag, int flag = 0) {
         // Thickness nodes start expanded and carry the tuple tag that RefreshSheets, AddNewSheet,
         // StartRMEdit and the delete command read.
         var nd = new TreeViewItem {
            Header = Render(tag, flag),
            IsExpanded = true,
            Tag = tag
         };
         return nd;
      }

      /// ............................................................
      private FrameworkElement Render(Tuple<string, float, string> tag, int flag) {
         // The decimal count comes from mEnv.UIDecimals. Flag 2 appends an asterisk, which
         // AddNewSheet uses to mark a node that received an unsaved sheet.
         var str = tag.Item2.ToSThk(tag.Item3, flag == 1, (int)mEnv.UIDecimals);
         if (flag == 2) str += "*";
         return str.Render();
      }

      /// ........................................................
      private FrameworkElement MakeTopPanel() {

         var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = Geo.Thk(6, 0, 0, 8) };

         var button = PXWindow.MakeButton(XLator.XL(Str.MAP_MATERIALS));
         button.MinWidth = 100;
         sp.Add(button);
         button.Command = new RelayCommand(EditMtlMapping);


         button = PXWindow.MakeButton(XLator.XL(Str.IMPORT_EXPORT));
         button.MinWidth = 100;
         sp.Add(button);
         button.Command = new RelayCommand(DoExportImportMaterials);

         button = PXWindow.MakeButton(XLator.XL(Str.ADD));
         button.MinWidth = 100;
         sp.Add(button);
         button.Command = new RelayCommand(AddSheetOrMaterial);


         button = PXWindow.MakeButton(XLator.XL(EGTag.Delete));
         button.MinWidth = 100;
         sp.Add(button);
         button.Command = new RelayCommand(DeleteRawMaterialSheet);

         sp.Add(MakeLabel(XLator.XL(Str.FILTER_BY), true).SetMargin(12, 0, 4, 0));
         var filterby = UI.MakeCombo<ESheetFilter>().SetWidth(130);
         // The combo index is cast directly to the enum, so combo order must match ESheetFilter
         // and ESheetSort. The static fields keep the choice for later instances.
         filterby.SelectedIndex = (int)mFilter;
         sp.Add(filterby);
         filterby.SelectionChanged += (s, e) => {
            mFilter = (ESheetFilter)filterby.SelectedIndex;
            RefreshSheets();
         };

         sp.Add(MakeLabel(XLator.XL(Str.SORT_BY), true).SetMargin(12, 0, 4, 0));
         var sortby = UI.MakeCombo<ESheetSort>().SetWidth(100);
         sortby.SelectedIndex = (int)mSort;
         sp.Add(sortby);
         sortby.SelectionChanged += (s, e) => {
            mSort = (ESheetSort)sortby.SelectedIndex;
            RefreshSheets();
         };

         sp.Add(MakeLabel(XLator.XL(Str.ZOOM), true).SetMargin(12, 0, 4, 0));
         // The zoom value multiplies sheet dimensions in SheetTile.Refresh. For example, a sheet
         // 2500 wide at the default 0.1 is drawn 250 wide; the slider ranges from 0.05 to 0.15.
         var scaler = new Slider {
            Orientation = Orientation.Horizontal, Value = mScale, Minimum = 0.05, Maximum = 0.15,
            Width = 100, Margin = Geo.Thk(0), VerticalAlignment = VerticalAlignment.Center
         };
         scaler.ValueChanged += (s, e) => {
            mScale = scaler.Value;
            RefreshSheets();
         };
         sp.Add(scaler);

         return sp;
      }



      /// ......................................
      private Border MakeRMPropEdit() {

         // Starts empty and collapsed; StartRMEdit sets its Child to a settings panel.
         return new Border {
            BorderThickness = Geo.Thk(1, 0, 0, 0),
            BorderBrush = FBrush.GridLines,
            Visibility = Visibility.Collapsed
         };
      }

      /// ......................................
      private Border MakePropEdit() {

         var panel = new DockPanel();
         var scroller = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
         var grid = new Grid { VerticalAlignment = VerticalAlignment.Top, Margin = Geo.Thk(8, 12, 8, 0) };
         // Three columns: label, editor, and an optional unit label.
         for (int i = 0; i < 3; ++i) grid.AddColumn();
         // Fields created with locked = true start read-only; StartEditing decides per sheet which
         // ones become editable.
         AddRow(grid, MakeLabel(XLator.XL(Str.MATERIAL), true), mMaterial = MakeEdit(true));
         AddRow(grid, MakeLabel(XLator.XL(Str.THICKNESS), true), mThickness = MakeEdit(true), MakeLabel(XLator.XL(PX.Unit), false));
         AddRow(grid, MakeLabel(XLator.XL(Str.SURFACE), true), mSurface = MakeEdit(true));
         AddRow(grid, MakeLabel(XLator.XL(Str.FILM), true), mFilm = MakeEdit(true));
         AddRow(grid, MakeLabel(XLator.XL(Str.TREATMENT), true), mTreatment = MakeEdit(true));
         AddRow(grid, MakeLabel(XLator.XL(Str.WIDTH), true), mWidth = MakeNumeric(true, UI.UnitScale, true), MakeLabel(XLator.XL(PX.Unit), false));
         AddRow(grid, MakeLabel(XLator.XL(Str.HEIGHT), true), mHeight = MakeNumeric(true, UI.UnitScale, true), MakeLabel(XLator.XL(PX.Unit), false));
         AddRow(grid, MakeLabel(XLator.XL(Str.GRAIN), true), mGrain = UI.MakeCombo<EGrain>().SetPadding(1, 0).Set(VerticalAlignment.Center));
         // Grain changes go to the tile at once. The handler ignores deselection, a missing tile,
         // and a value equal to the tile's current grain, which is the case when StartEditing
         // loads a sheet. Items are tuples of grain and display text.
         mGrain.SelectionChanged += (x, y) => {
            if (y.AddedItems.Count == 0) return;
            if (Selected == null || mGrain.SelectedValue == null) return;
            var val = (Tuple<EGrain, string>)y.AddedItems[0];
            if (val.Item1 == Selected.SheetGrain) return;

            Selected?.Update(Selected.SheetWidth, Selected.SheetHeight, Selected.SheetQty, val.Item1, Selected.SheetPriority);
         };
         AddRow(grid, MakeLabel(XLator.XL(Str.QUANTITY), true), mQty = MakeNumeric(false, 1.0D, true));
         AddRow(grid, MakeLabel(XLator.XL(Str.PRIORITY), true), mSheetPriority = MakeNumeric(false, 1.0D, true));
         AddRow(grid, MakeLabel(XLator.XL(Str.COST), true), mCost = MakeNumeric(false), MakeLabel("$", false));
         AddRow(grid, MakeLabel(XLator.XL(Str.LOCATION), true), mShelf = MakeEdit(false));
         AddRow(grid, MakeLabel(XLator.XL(Str.COMMENTS), true), mComments = MakeEdit(false));
         AddRow(grid, MakeLabel(XLator.XL(Str.HEAT_NBR), true), mHeatNumber = MakeEdit(false));

         // The expander is filled with the per-machine CAM table by AddSheetCAMSettings.
         mSheetCAMExpander = new PXExpander(XLator.XL(Str.MATERIAL_MACHINE), "Sheet.CAMSettings") { Margin = Geo.Thk(2) };

         panel.Add(grid);
         panel.Add(mSheetCAMExpander);

         // remnant layout name
         mLytText = MakeEdit(true);
         mLytLabel = MakeLabel(XLator.XL(Str.LAYOUT_NAME), true);
         AddRow(grid, mLytLabel, mLytText);

         // Each free-text field copies its text into its own tooltip.
         mShelf.TextChanged += (a, b) => mShelf.ToolTip = mShelf.Text;
         mComments.TextChanged += (a, b) => mComments.ToolTip = mComments.Text;
         mHeatNumber.TextChanged += (a, b) => mHeatNumber.ToolTip = mHeatNumber.Text;


         var contr = new Border {
            BorderThickness = Geo.Thk(1, 0, 0, 0),
            BorderBrush = FBrush.GridLines,
            Child = scroller,
            Margin = Geo.Thk(4, 0, 0, 20),
            Visibility = Visibility.Collapsed
         };
         return contr;
      }


      /// --------------------------------------------------
      private void AddRow(Grid grid, params UIElement[] elems) {
         // Each call appends one row and places the elements in consecutive columns. Every spin
         // box passed in also pushes width, height, quantity and priority to the selected tile on
         // each change, with the sheet's stored grain, so the drawing follows edits live.
         int row = grid.RowDefinitions.Count;
         grid.AddRow();

         if (elems == null) return;
         elems.For(i => {
            if (elems[i] is PXSpinBox el) el.ValueChanged += (a, b) => Selected?.Update(mWidth.Value, mHeight.Value, (int)mQty.Value, Selected.Sheet.Grain, (int)mSheetPriority.Value);
            grid.Add(elems[i], row, i);
         });
      }

      /// -----------------------------------------
      private SheetTile MakeSheetTile(SheetVM vm) {
         // Owner links the tile back to this window.
         return new SheetTile(vm) { Owner = this };
      }

      /// ...................................................
      private TextBox MakeEdit(bool locked) {
         // Here locked only sets the initial read-only state; unlike MakeNumeric, text boxes are
         // not added to mLocked.
         return new TextBox {
            Background = FBrush.CtrlBgrd,
            Width = 120,
            Margin = Geo.Thk(0, 0, 0, 4),
            IsReadOnly = locked,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
         };

      }
      /// .........................................................
      private PXSpinBox MakeNumeric(bool locked, double scale = 1.0D, bool instantUpdate = false) {
         // The step is 1 / scale: scale 1.0 gives step 1, and scale 2 would give 0.5. Values run
         // from 0 to 1000000.
         var el = new PXSpinBox(value: 0, min: 0, max: 1000000, step: 1 / scale, scale: scale, instantUpdate: instantUpdate) {
            Width = 120,
            Margin = Geo.Thk(0, 0, 0, 4),
            IsReadOnly = locked,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
         };
         // Only the width and height boxes are created locked, so they are the entries
         // StartEditing switches per sheet.
         if (locked) mLocked.Add(el);
         return el;
      }

      /// .....................................................................
      private Label MakeLabel(string text, bool rightAlign = true) {
         return new Label {
            Padding = Geo.Thk(0),
            Margin = Geo.Thk(6, 0, 6, 4),
            Content = text,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = rightAlign ? HorizontalAlignment.Right : HorizontalAlignment.Left
         };
      }

      /// ....................................
      protected override bool KeyWatch(Key key) {
         // Escape goes first to closing inspectors, and is consumed only when that call reports
         // true.
         if (key == Key.Escape && UI.KillInspectors()) return true;
         if (key == Key.F && UI.CtrlPressed && mSearchBox != null) {
            mSearchBox.TextBox.Focus();
            Keyboard.Focus(mSearchBox.TextBox);
         }
         // Enter with search text cancels the rebuild queued by SearchText and rebuilds at once.
         if (key == Key.Enter && !SearchText.IsBlank()) {
            Act.Cancel(MakeTree);
            MakeTree();
            return true;
         }
         // F2 toggles editing of picked CAM rows and mirrors the state on the checkbox; it works
         // only after a CAM table was built.
         if (key == Key.F2 && mEditAllCAMRowsCb != null) {
            mEditAllCAMRowsCb.IsChecked = mCAMTable.EditPickedRows = !mCAMTable.EditPickedRows;
            return true;
         }
         if (key == Key.F5 && !mCAMTable.IsNull()) {
            mCAMTable.AllRowsPicked = !mCAMTable.AllRowsPicked;
            return true;
         }
         return base.KeyWatch(key);
      }

      #endregion

      #region COMMANDS
      /// .............................................
      private static readonly Dictionary<Str, string> DBPages = new Dictionary<Str, string> {
         { Str.ADMINCRIB, "MATERIALDB" },
         { Str.CADCENTRAL, "BTOOLINVENTORY" },
         { Str.CUSTOM_BD, "CUSTOMBENDDB" },
         { Str.DTFORMAT, "APPSETTINGS" },
      };

      protected override bool OnCommand(ECmd cmd, object[] args) {
         // Reselecting the current page is consumed without action, and commands not on the panel
         // are declined. Settings opens a menu and leaves Mode unchanged; every other command
         // switches the page.
         if (cmd == Mode) return true;
         if (!CmdPanel.Cmds.Contains(cmd)) return false;

         var recompile = false;
         if (cmd == ECmd.Settings) {

            var keys = new List<Str> { Str.APPSETTINGS, Str.ADMINCRIB, Str.CADCENTRAL, Str.CUSTOM_BD, Str.DTFORMAT };
            // Without the Bending license CADCENTRAL is removed, and the picked index is read
            // against this shortened list.
            if (!Lic.Bending) keys.Remove(Str.CADCENTRAL);
            var res = UI.PickOne(keys.Select(x => XLator.XL(x)));
            // A negative index is a cancelled pick.
            if (res < 0) return true;
            FX.SyncLocal();
            switch (keys[res]) {
               case Str.ADMINCRIB:
               case Str.CADCENTRAL:
               case Str.CUSTOM_BD:
                  recompile = FX.IssueCommand("DATAMANAGEMENT", ("Page", DBPages[keys[res]] ?? ""), ("UIUnit", PX.Unit.ToString()));
                  break;
               case Str.APPSETTINGS:
                  var mlist = new List<Machine>();
                  // After a successful installer run the page is remounted. The mapping dialog
                  // then runs when any returned machine is both IsMCAM and laser, and it receives
                  // all laser machines from the list.
                  if (MachineInstallerDlg.Run(mlist)) {
                     recompile = true;
                     MountUI();
                  }
                  if (mlist.Any(x => x.IsMCAM && x.IsLaser())) MtlMappingDlg.Run(mlist.Where(x => x.IsLaser()).ToArray());
                  break;
               case Str.DTFORMAT:
                  FX.SyncUnit();
                  recompile = Flux.API.Sys.RunAppSettings();
                  break;
            }

         } else Mode = cmd;

         // A reported change leads to FX.SyncConfig only when the factory permission holds.
         if (recompile && Vault.CheckPermissions(EFactoryData.Factory)) FX.SyncConfig();
         return true;
      }
      #endregion

      #region C:0
      /// =========================================================================
      private void OnMachineChanged(object sender, EProp prop) {
         // Any watched property change marks machines for saving at close and rebuilds the route
         // in the routing view.
         mChanged |= EFactoryData.Machine;
         if (mRouteUI != null) {
            mRouteUI.SetRoute(Routing.Create());
         }
      }

      /// -------------------
      private bool OnRouteUIEvent(RoutingUI.EEvent ev, string data) {
         // data carries a machine key as decimal text; unparsable or unknown keys are ignored.
         if (!int.TryParse(data, out int key)) return false;
         var mac = Machine.Get(key);
         if (mac == null) return false;

         // Set for every known machine, even for event kinds not handled below, so pending tooltip
         // clears are skipped until the mouse moves or is pressed again.
         mMouseHandled = true;

         switch (ev) {
            case RoutingUI.EEvent.StnHover: Glob.ToolTipSrc = new ConcatGlob(Glob.GetFor(mac)); return true;
            case RoutingUI.EEvent.StnClicked: Hub.Selection = mac; return true;
         }
         return false;
      }
      /// ------------------------------
      private void WatchMachines() {
         UnwatchMachines();
         // Detaching first keeps one handler per machine, however often the routing page is
         // mounted.
         Machine.All.ForEach(m => m.PWatch(OnMachineChanged));
      }

      /// --------------------------------
      private void UnwatchMachines() {
         // Detaches from the machines currently in Machine.All.
         Machine.All.ForEach(m => m.PUnwatch(OnMachineChanged));
      }

      /// ------------------------------------------
      private bool EditMtlMapping(bool exec) {
         if (!exec) {
            Vault.CheckPermissions(EFactoryData.Mtl);
            return true;
         }
         // Offers two editors: CAM page mapping, run with an empty machine array, or the material
         // editor.
         var res = UI.PickOne(EGTag.Materials, EGTag.CAMPages);
         if (res == EGTag.None) return false;
         else if (res == EGTag.CAMPages) return MtlMappingDlg.Run(Array.Empty<Machine>());
         else if (res == EGTag.Materials) return MaterialEditorDlg.Run();
         return false;
      }

      /// ------------
      bool DoExportImportMaterials(bool execute) {
         if (!execute) return true;
         // Import is offered only with the sheet permission.
         var tag = Vault.CheckPermissions(EFactoryData.Sheet)
            ? UI.PickOne(EGTag.ExportSheets, EGTag.ImportSheets)
            : UI.PickOne(EGTag.ExportSheets);

         if (tag == EGTag.None) return false;
         // Same tag-to-mode arithmetic as the machine transfer, with its own offset.
         var path = new FileDialog((FileDialog.Mode)((int)tag - 186), "PX.FactoryDlg.DoExportImport." + tag.ToString()) {
            Filters = ["Text Files|*.txt", "CSV Files|*.csv"]
         };
         if (!path.Run(this)) return false;

         // Pending material, sheet and remnant changes are applied, and the raw-material editor
         // rebuilt, before the file is read or written.
         ApplyMaterialChanges();
         StartRMEdit();

         if (tag == EGTag.ExportSheets)
            return MtlXfer.ExportSheets(path.FileName);
         else if (tag == EGTag.ImportSheets) {
            // The cache is dropped and the page remounted both after a successful import and after
            // a DradetorException, whose message is shown as an error; other exceptions propagate.
            try {
               if (MtlXfer.ImportSheets(path.FileName)) {
                  mSheets = null;
                  RefreshSheets(true);
                  return true;
               }
            } catch (DradetorException ex) {
               BA.Out(EOut.Error, ex.Message);
               mSheets = null;
               RefreshSheets(true);
            }
         }

         return false;
      }

      /// ---------------------
      bool AddSheetOrMaterial(bool execute) {

         // Both sub-commands are queried first. The button is available when either is, and the
         // menu lists only the available ones.
         bool mtl = AddNewMaterial(false);
         bool sht = AddNewSheet(false);

         if (!execute) return mtl || sht;

         var opt = new List<EGTag>();
         if (mtl) opt.Add(EGTag.NewMaterial);
         if (sht) opt.Add(EGTag.NewSheet);
         var res = UI.PickOne(opt);
         if (res == EGTag.NewSheet)
            return AddNewSheet(true);
         else if (res == EGTag.NewMaterial)
            return AddNewMaterial(true);

         return false;
      }

      /// ---------------------
      bool AddNewMaterial(bool execute) {
         // In query mode, availability is just the material permission.
         if (!execute) return Vault.CheckPermissions(EFactoryData.Mtl);

         var rm = MaterialEdit.Do(); // asks for new material
         if (rm != null) {
            // The new raw material's tuple key becomes the remembered selection, and all-materials
            // mode is turned on, so the remount shows and selects it even though it has no sheets
            // yet.
            mLastSelected = new Tuple<string, float, string>(rm.Matl.Name, rm.Thickness, rm.Name).ToString();
            sAllMaterials = true;
            RefreshSheets(true);
            return true;
         }
         return false;
      }

      /// ---------------------
      bool AddNewSheet(bool execute) {
         if (!Vault.CheckPermissions(EFactoryData.Sheet)) return false;

         string matl = "";
         string rm = "";
         float thk = -1.0F;

         // Only a thickness node qualifies. Material nodes carry a string tag and are refused; a
         // tuple tag supplies material, thickness and raw-material name.
         var tvNode = mTree.SelectedItem as TreeViewItem;
         if (tvNode == null) return false;
         if (tvNode.Tag is string) return false;
         else if (tvNode.Tag != null) {
            var tup = (Tuple<string, float, string>)tvNode.Tag;
            matl = tup.Item1;
            thk = tup.Item2;
            rm = tup.Item3;
         }

         // The command is available only with a positive thickness and a material name.
         if (!execute) return thk > 0.0 && !matl.IsBlank();
         // The tile being edited is committed before the new sheet is selected.
         StopEditing();

         // The size comes from NewSheetWidth and NewSheetHeight, with quantity 100 and priority 0.
         var sheet = new Sheet(matl, thk, rm) { Width = NewSheetWidth, Height = NewSheetHeight, Qty = 100, Priority = 0 };
         // The sheet goes into mSheets for display and into mAdded, which marks it unsaved.
         // ApplyMaterialChanges appends mAdded to Sheet.All, DeleteSheets does not delete it from
         // the database, and StartEditing keeps it editable.
         mSheets.Add(sheet);
         mAdded.Add(sheet);

         // Under the remnant-only filter the new sheet gets no tile.
         if (mFilter != ESheetFilter.Remnant) {
            mWrap.Children.Add(Selected = MakeSheetTile(new SheetVM(sheet) { IsCheckBoxVisible = true }));
            StartEditing(sheet);
         }
         tvNode.Header = Render((Tuple<string, float, string>)tvNode.Tag, 2); // add star to thickness node if header count add sheet
         UpdateLabel();

         return true;
      }

      /// ----------------------
      bool DeleteSheets(List<Sheet> sheets) {

         if (!MsgBox.Ask(XLator.XL(Str.DELETE_1, Str.SHEET), sheets.Count == 1 ? XLator.XL(Str.DELETE_SHEET) : XLator.XL(Str.DELETE_SHEET_M)))
            return false;

         // Only sheets that are stored (not pending in mAdded, with ID > 0) go to the database. If
         // any of them is in use, the whole delete stops before anything is removed.
         var sheetsInDB = sheets.Except(mAdded).Where(x => x.ID > 0).ToList();
         if (sheetsInDB.Count > 0) {
            if (sheetsInDB.AnyInUse()) {
               BA.Out(EOut.Error, XLator.XL(Str.MTL_DELETE_USED, Str.SHEET));
               return false;
            }
            if (!Sheet.Delete(sheetsInDB)) return false;
         }

         // Both in-memory lists drop every requested sheet, stored or pending.
         mSheets.RemoveRange(sheets);
         mAdded.RemoveRange(sheets);

         // The focused tile's position is read before removal so that a neighbour can be selected
         // afterwards.
         var idx = mWrap.Children.IndexOf(Selected);

         foreach (var sht in sheets) {
            // A tile is removed only when its ID matches and it is picked; the focused tile is
            // removed separately below.
            var el = mWrap.Children.OfType<SheetTile>().Where(x => x.Sheet.ID == sht.ID && x.ShtVM.IsPicked).FirstOrDefault();
            mWrap.Children.Remove(el);
         }
         mWrap.Children.Remove(Selected);
         var last = mWrap.Children.OfType<SheetTile>().LastOrDefault();
         if (mWrap.Children.Count > 0) {
            // Selects the tile before the old position, wrapping around. With 5 tiles left and idx
            // 0, (0 - 1 + 5) % 5 = 4 selects the last tile; idx 3 selects tile 2. If the focused
            // tile was not found, idx is -1 and (-1 - 1 + 5) % 5 = 3.
            idx = (idx - 1 + mWrap.Children.Count) % mWrap.Children.Count;
            if (idx < mWrap.Children.Count)
               last = mWrap.Children[idx] as SheetTile;
         }

         // With no tiles left, last is null and nothing stays selected.
         Selected = last;
         UpdateLabel();
         return true;
      }

      /// .............................................
      bool DeleteRawMaterial(RawMaterial rm) {
         if (!MsgBox.Ask(XLator.XL(Str.DELETE_1, Str.RAW_MATERIAL), XLator.XL(Str.DELETE_RAW_MTL, rm.FName)))
            return false;
         // The parent material becomes the remembered selection, so the rebuilt tree opens on it
         // after the removal.
         mLastSelected = rm.Matl.Name;

         if (rm.IsInUse()) {
            BA.Out(EOut.Error, XLator.XL(Str.MTL_DELETE_USED, XLator.XL(Str.RAW_MATERIAL) + " '" + rm.FName + "'"));
            return false;
         }

         if (!RawMaterial.Delete(rm)) return false;

         // Dropping the cache and remounting reloads sheets and rebuilds the tree without the
         // deleted item.
         mSheets = null;
         RefreshSheets(true);
         return true;
      }

      /// ...............................
      bool DeleteMaterial(Material material) {

         if (!MsgBox.Ask(XLator.XL(Str.DELETE_1, Str.MATERIAL), XLator.XL(Str.DELETE_MTL, material.FName)))
            return false;

         if (material.IsInUse()) {
            BA.Out(EOut.Error, XLator.XL(Str.MTL_DELETE_USED, XLator.XL(Str.MATERIAL) + " '" + material.FName + "'"));
            return false;
         }

         if (!Material.Delete(material)) return false;

         // Same reload as for raw materials, so sheets of the removed material disappear from the
         // cache.
         mSheets = null;
         RefreshSheets(true);
         return true;
      }

      /// ..............................................
      bool DeleteRawMaterialSheet(bool execute) {

         // The Delete button is available when either the material or the sheet permission holds.
         bool mtlVis = Vault.CheckPermissions(EFactoryData.Mtl);
         bool shtVis = Vault.CheckPermissions(EFactoryData.Sheet);
         if (!(mtlVis || shtVis)) return false;

         // With no node selected the tag is null, so both material and rawmaterial stay null.
         var tag = ((TreeViewItem)mTree.SelectedItem)?.Tag;

         var shtsToDel = new List<Sheet>();

         Material material = null;
         RawMaterial rawmaterial = null;
         if (tag is string matlName) {
            material = Material.Find(matlName);
            // For a material node, picked tiles whose sheet material text equals the material's
            // ToString are collected.
            if (!material.IsNull())
               shtsToDel = mWrap.Children.OfType<SheetTile>().Where(x => x.ShtVM.IsPicked && x.ShtVM.Item.Material == material.ToString()).Select(x => x.Sheet).ToList();
         } else if (tag is Tuple<string, float, string> rawMtl) {
            rawmaterial = RawMaterial.Find(rawMtl.Item3);
            // For a thickness node, picked tiles whose raw-material text equals the raw material's
            // ToString are collected.
            if (!rawmaterial.IsNull())
               shtsToDel = mWrap.Children.OfType<SheetTile>().Where(x => x.ShtVM.IsPicked && x.ShtVM.Item.RM == rawmaterial.ToString()).Select(x => x.Sheet).ToList();
         }

         // for sheets, include picked
         if (Selected != null && !shtsToDel.Contains(Selected.Sheet)) shtsToDel.Add(Selected.Sheet); // always include tile that has focus

         // Sheets take priority. Only when no tile is picked or focused does the command fall back
         // to deleting the selected material or raw material, and that needs the material
         // permission.
         if (shtsToDel.Count > 0) {
            if (!execute) return true;
            return DeleteSheets(shtsToDel);

         } else if (mtlVis) {
            if (material != null) {
               if (!execute) return true;
               return DeleteMaterial(material);
            } else if (rawmaterial != null) {
               if (!execute) return true;
               return DeleteRawMaterial(rawmaterial);
            }
         }

         return false;
      }

      /// ..........................
      void UpdateLabel() {
         // The count is the number of tiles currently in mWrap, that is, after filtering.
         mLabelCount.Content = XLator.XL(Str.SHEETS_DISP, mWrap.Children.Count).Render();
      }

      /// ..........................
      private void RefreshSheets(bool iReloadSheets = false) {
         // With iReloadSheets the page is remounted, which rebuilds tree and tiles; callers that
         // want fresh data from storage also set mSheets to null first.
         StopEditing();
         if (iReloadSheets) {
            MountUI();
            return;
         }

         Material matl = null;
         string rmName = "";
         float thk = -1.0F;

         var node = (TreeViewItem)mTree.SelectedItem;
         // With no node selected, any tiles are cleared and the count label is updated.
         if (node == null) {
            if (mWrap.Children.Count > 0) {
               mWrap.Children.Clear();
               UpdateLabel();
            }
            return;
         }

         // A material node filters by material only. A thickness node filters by material,
         // thickness and raw-material name.
         if (node.Tag is string matlName) {
            matl = Material.Find(matlName);
         } else if (node.Tag != null) {
            var tup = (Tuple<string, float, string>)node.Tag;
            matl = Material.Find(tup.Item1);
            thk = tup.Item2;
            rmName = tup.Item3;
         }

         // The remembered key is the material name for material nodes and the tuple's ToString for
         // thickness nodes.
         mLastSelected = node.Tag?.ToString() ?? "";
         mWrap.Children.Clear();

         // Sorting reorders mSheets itself, so the order persists. Every sort except Type is
         // descending; Type sorts material and thickness ascending and area descending.
         switch (mSort) {
            case ESheetSort.Type:
               mSheets = mSheets.OrderBy(a => a.Material).ThenBy(a => a.Thickness).ThenByDescending(a => a.Area).ToList();
               break;
            case ESheetSort.Area:
               mSheets = mSheets.OrderByDescending(a => a.Area).ToList();
               break;
            case ESheetSort.Width:
               mSheets = mSheets.OrderByDescending(a => a.Width).ToList();
               break;
            case ESheetSort.Height:
               mSheets = mSheets.OrderByDescending(a => a.Height).ToList();
               break;
            case ESheetSort.Qty:
               mSheets = mSheets.OrderByDescending(a => a.Qty).ToList();
               break;
            case ESheetSort.Grain:
               mSheets = mSheets.OrderByDescending(a => a.Grain).ToList();
               break;
         }

         foreach (var sh in mSheets) {
            // For example, with node tuple (Steel, 2, RM1), a sheet of thickness 2 with raw
            // material RM2 is skipped. Remnants with quantity 0 never show, and the filter then
            // separates standard sheets from remnants.
            if (matl != null && Material.Find(sh.Material) != matl) continue;
            if (thk != -1.0F && !(sh.Thickness.EQ(thk) && sh.RM == rmName)) continue;
            if (sh.IsRemnant() && sh.Qty == 0) continue;
            if (mFilter == ESheetFilter.Standard && sh.IsRemnant()) continue;
            if (mFilter == ESheetFilter.Remnant && !sh.IsRemnant()) continue;
            mWrap.Children.Add(MakeSheetTile(new SheetVM(sh) { IsPicked = false, IsCheckBoxVisible = true }));
         }
         UpdateLabel();
      }

      /// ..........................
      public void RefreshEdit() {
         // Commits the edited tile through StopEditing and clears the selection.
         StopEditing();
      }
      #endregion

      #region C:1
      /// ===============================
      public class SheetTile : Border {

         /// <summary>
         /// Background palette indexed by the sheet's color id modulo its length; for example, id 9
         /// with seven entries gives index 2.
         /// </summary>
         private static readonly Brush[] mColors = {
            PX.Clr(0xFF00E0E0u).ToBrush(true),
            PX.Clr(0xFFE8F0E8u).ToBrush(true),
            PX.Clr(0xFFF0E8E8u).ToBrush(true),
            PX.Clr(0xFFE8E8F0u).ToBrush(true),
            PX.Clr(0xFFF0E8F0u).ToBrush(true),
            PX.Clr(0xFFE8F0F0u).ToBrush(true),
            PX.Clr(0xFFF0F0E8u).ToBrush(true)
        };


         int mQty = 0;
         int mSheetPriority = 0;
         Border mBorder;
         double mWidth, mHeight;
         Canvas Panel;
         bool mSelected;
         EGrain mGrain;

         /// <summary>
         /// Without a view model, setup waits for Loaded, where Refresh reads the model from
         /// DataContext.
         /// </summary>
         public SheetTile() : this(null) { }

         public SheetTile(SheetVM vm) {
            ShtVM = vm;
            Margin = Geo.Thk(6, 8);
            if (ShtVM != null) {
               Sheet = ShtVM.Item;
               Update(ShtVM.Item.Width, ShtVM.Item.Height, ShtVM.Item.Qty, ShtVM.Item.Grain, ShtVM.Item.Priority);
            } else {
               Loaded += (a, b) => Refresh();
            }
            Background = Brushes.Transparent;
         }

         public string RM => Sheet.RM;
         public Sheet Sheet { get; private set; }

         public FactoryDlg Owner { get; set; }

         public SheetVM ShtVM { get; private set; }

         public bool Selected {
            get => mSelected;
            set {
               if (mSelected == value) return;
               mSelected = value;
               UpdateBackground();
            }
         }

         public double SheetWidth => mWidth;
         public double SheetHeight => mHeight;
         public EGrain SheetGrain => mGrain;
         public int SheetQty => mQty;
         public int SheetPriority => mSheetPriority;

         public void Refresh() {
            var vm = ShtVM;
            // On the first Refresh without a model, the model comes from DataContext and Update is
            // called, which re-enters Refresh with ShtVM set. The outer call then goes on and
            // builds the content a second time.
            if (vm == null) {
               vm = ShtVM = DataContext as SheetVM;
               if (vm == null) return;
               Sheet = vm.Item;
               Update(vm.Item.Width, vm.Item.Height, vm.DisplayQty, vm.Item.Grain, vm.Item.Priority);
            }

            // A quantity edited through the view model replaces mQty once; the flag is then reset.
            if (ShtVM.IsQtyEdited) {
               mQty = ShtVM.DisplayQty;
               ShtVM.IsQtyEdited = false;
            }

            // The static zoom scales the stored size: 2500 × 1250 at 0.1 becomes 250 × 125.
            var w = mWidth * mScale;
            var h = mHeight * mScale;
            var grain = mGrain;

            // Remnants get the theme's remnant border, other sheets a gray one; the rectangle is
            // anchored bottom-left in the tile.
            Child = mBorder = new Border { Width = w, Height = h, BorderBrush = vm.Item.IsRemnant() ? Theme.RemnantBorderColor.ToBrush(true) : Brushes.Gray, BorderThickness = new Thickness(1), SnapsToDevicePixels = true, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 2, ShadowDepth = 3, Opacity = 0.2 } }.Set(VerticalAlignment.Bottom).Set(HorizontalAlignment.Left);

            Panel = new Canvas();
            if (grain == EGrain.Horizontal) Panel.Background = UI.MakeTexBrush("h-grain");
            else if (grain == EGrain.Vertical) Panel.Background = UI.MakeTexBrush("v-grain");
            else Panel.Background = Brushes.Transparent;

            mBorder.Child = Panel;

            // The labels read mBorder's size and the tile minimums that DrawSize sets, so DrawSize
            // must run first. UpdateBackground needs mBorder as well.
            DrawSize();
            DrawQty();
            if (ShtVM.IsCheckBoxVisible)
               DrawCheckBox();
            UpdateBackground();
            Panel.Tag = this;
         }

         /// <summary>
         /// Stores every value and redraws, whether or not anything changed.
         /// </summary>
         public void Update(double width, double height, int qty, EGrain grain, int priority) {
            mWidth = width;
            mHeight = height;
            mQty = qty;
            mGrain = grain;
            mSheetPriority = priority;
            Refresh();
         }


         void DrawSize() {
            var padd = 3;
            var isRM = this.Sheet.IsRemnant() ? "*" : "";
            var lbl = new TextBlock {
               Text = mWidth.ToUnit() + "×" + mHeight.ToUnit() + isRM + "\n" + ShtVM.Item.Thickness.ToUnit() + XLator.XL(PX.Unit, true),
               TextAlignment = TextAlignment.Left,
               Tag = this
            }.SetFont().SetMargin(padd, 1).Set(VerticalAlignment.Top).Set(HorizontalAlignment.Left);
            var size = lbl.Measure(false);

            var bw = mBorder.Width;
            var bh = mBorder.Height;
            double l = 0, t = 0;


            // The label sits inside when the sheet is more than 1.5 times the label in both
            // directions, and the tile is sized to the sheet plus padding. For example, a 60 × 30
            // label fits a 100 × 50 sheet, since 90 < 100 and 45 < 50; otherwise the tile gets a
            // fixed 120 × 80 minimum.
            if (1.5 * size.Width < bw && 1.5 * size.Height < bh) {
               MinWidth = bw + 2 * padd;
               MinHeight = bh + 2 * padd;
            } else {
               MinWidth = 120;
               MinHeight = 80;
            }

            // A label wider than the sheet moves to its right edge (l = bw), unless the tile's
            // spare height exceeds the label height, in which case it stays at the left.
            if (size.Width > bw) {
               if (MinHeight - bh > size.Height) l = 0;
               else l = bw;
            }
            // The label moves above the rectangle (negative top) when it is taller than the sheet,
            // or when the sheet is under 1.5 label heights and under 2 label widths.
            if (size.Height > bh || (1.5 * size.Height) > bh && (2 * size.Width) > bw) {
               t = -size.Height;
            }

            Panel.Add(lbl, l, t);
         }

         void DrawQty() {
            var padd = 3;
            var lbl = new TextBlock {
               Text = mQty.ToString(),
               Tag = this,
            }.SetFont().SetWeight(FontWeights.SemiBold).SetMargin(padd, 1).Set(VerticalAlignment.Bottom).Set(HorizontalAlignment.Right);
            var size = lbl.Measure(false);

            var bw = mBorder.Width;
            var bh = mBorder.Height;
            double r = 0.0;
            double b = 0.0;

            // The quantity is anchored bottom-right. When it is taller than the sheet, it goes
            // outside to the right if the tile's spare width allows, and otherwise above the
            // rectangle (bottom = bh).
            if (size.Height > bh) {
               if (MinWidth - bw > size.Width) { b = -2 * padd; r = -size.Width; }
               else b = bh;
            }
            // A label wider than the sheet is pushed out past the right edge by its own width.
            if (size.Width > bw) {
               r = -size.Width;
            }
            Canvas.SetRight(lbl, r);
            Canvas.SetBottom(lbl, b);

            Panel.Children.Add(lbl);
         }

         void DrawCheckBox() {
            var padd = 2;
            // The checkbox is bound to the view model's IsPicked, which the Delete command reads
            // to collect picked sheets. It is placed by the same rules as the quantity, but from
            // the top.
            var cbx = new CheckBox().DataBind(CheckBox.IsCheckedProperty, nameof(ShtVM.IsPicked), ShtVM).SetFont().SetMargin(padd).Set(VerticalAlignment.Top).Set(HorizontalAlignment.Right);

            var size = cbx.Measure(false);

            var bw = mBorder.Width;
            var bh = mBorder.Height;
            double r = 0.0;
            double t = 0.0;

            if (size.Height > bh) {
               if (MinWidth - bw > size.Width) { t = -2 * padd; r = -size.Width; }
               else t = bh;
            }
            if (size.Width > bw) {
               r = -size.Width;
            }
            Canvas.SetRight(cbx, r);
            Canvas.SetTop(cbx, t);

            Panel.Children.Add(cbx);
         }

         void UpdateBackground() {
            // A selected tile is light blue; otherwise the color comes from the palette by color
            // id.
            mBorder.Background = mSelected ? Brushes.LightBlue : mColors[Sheet.GetColorId() % mColors.Length];
         }
      }
      #endregion

      #region C:2
      /// <summary>
      /// Builds the per-machine CAM table for the selected tile's sheet, so Selected must not be
      /// null.
      /// </summary>
      void AddSheetCAMSettings() {
         mSheetCAMExpander.Panel.Children.Clear();
         mMacSheetVMs.Clear();

         var holder = new DockPanel();

         Sheet sheet = Selected.Sheet;
         // MacInfos is created when null; StopEditing can set it back to null when it ends up
         // empty.
         var allInfos = sheet.MacInfos ??= new List<MacSheetInfo>();
         var missingInfos = new List<MacSheetInfo>();
         // Each available machine with process HCut that has no entry yet gets a new MacSheetInfo.
         // These entries are appended to the sheet's own MacInfos, so StopEditing sees them and
         // can remove reset ones.
         Machine.Available
            .Where(x => x.Process == EProcess.HCut)
            .OrderBy(x => x.ID)
            .Select(n => n.ID)
            .ForEach(macID => {
               if (!allInfos.Any(x => x.MachineID == macID)) {
                  // if there are no settings, create missing
                  var item = new MacSheetInfo(sheet);
                  item.CAMSetting.MachineID = macID;
                  missingInfos.Add(item);
               }
            });

         // Existing entries count as new only when the sheet's ID is nil; added entries are always
         // new.
         allInfos.ForEach(x => mMacSheetVMs.Add(new MacSheetVM(x) {
            Sheet = sheet,
            IsNew = sheet.ID.IsNil()
         }));

         missingInfos.ForEach(x => mMacSheetVMs.Add(new MacSheetVM(x) {
            Sheet = sheet,
            IsNew = true
         }));
         allInfos.AddRange(missingInfos);

         mEditAllCAMRowsCb = UI.MakeCheckBox(XLator.XL(Str.MULTI_RECORD), false, 0, 5).SetMargin(0, 2).Set(HorizontalAlignment.Right);
         // The checkbox state is stored in static sEditPickedCAMRows, so the choice carries over
         // to the next sheet and instance.
         mEditAllCAMRowsCb.IsCheckedChanged += (a, b) => mCAMTable.EditPickedRows = sEditPickedCAMRows = mEditAllCAMRowsCb.IsChecked;

         // Rows are ordered by the cutting machine's Tech, and the table is enabled only with the
         // material permission.
         var table = mCAMTable = new(new MacSheetTableData(mMacSheetVMs.OrderBy(x => x.CutMac.Tech).ToList(), false)) { IsEnabled = Vault.CheckPermissions(EFactoryData.Mtl), EditPickedRows = mEditAllCAMRowsCb.IsChecked = sEditPickedCAMRows };
         holder.Add(mEditAllCAMRowsCb);
         holder.Add(table);
         mSheetCAMExpander.Panel.Children.Add(holder);

      }

      /// ......................
      void StartEditing(Sheet sh) {

         // A sheet may be changed when it is pending in mAdded, or when no layout row refers to
         // its ID.
         bool canUpdateSheet = mAdded.Contains(sh) || DB.Query<Id>("SELECT TOP 1 ID FROM Layouts WHERE SheetID={0}", sh.ID).IsNil();
         if (sh != null) {
            bool isremnant = sh.IsRemnant();
            // turn on prop panel
            mPropEdit.Visibility = Visibility.Visible;
            mRMPropEdit.Visibility = Visibility.Collapsed;

            // Width and height are unlocked here and locked again below by the remnant and layout
            // rule.
            mLocked.ForEach(x => x.IsReadOnly = false);

            // set filter lambda to set (readonly==true) or (canUpdateSheet) 
            var readmode = (bool readOnly) => {
               new[] { mMaterial, mThickness, mFilm, mSurface, mTreatment, mHeatNumber }.ForEach(x => x.IsReadOnly = readOnly);
               new PXSpinBox[] { mQty, mCost, mSheetPriority }.ForEach(x => x.IsReadOnly = readOnly);
            };

            // All fields in the lambda become editable, including material and thickness, which
            // MakeEdit created read-only. For remnants they are locked again below.
            readmode(false);

            mMaterial.Text = sh.Material;
            mWidth.Value = sh.Width;
            mHeight.Value = sh.Height;
            mThickness.Text = $"{sh.Thickness.ToUnit()}";

            // Film, treatment and surface come from the raw material found by the sheet's RM name,
            // not from the sheet.
            var rm = RawMaterial.Find(sh.RM);

            mFilm.Text = XLator.XL(rm.Film);
            mTreatment.Text = XLator.XL(rm.Treatment);
            mSurface.Text = XLator.XL(rm.Surface);

            mQty.Value = sh.Qty;
            mCost.Value = sh.Cost;
            mSheetPriority.Value = sh.Priority;
            mShelf.Text = sh.Shelf;
            mComments.Text = sh.Comments;
            mHeatNumber.Text = sh.HeatNumber;

            // Remnants show their layout name and become read-only in every field of the lambda.
            if (isremnant) {
               mLytLabel.Visibility = mLytText.Visibility = Visibility.Visible;
               mLytText.Text = ((Remnant)sh).GetLayoutName();
               readmode(isremnant);
            } else {
               mLytLabel.Visibility = mLytText.Visibility = Visibility.Collapsed;
            }
            mGrain.SelectedValue = sh.Grain;

            // Width and height are read-only for remnants and for sheets used by a layout. For
            // example, a stored standard sheet already in a layout keeps quantity editable but not
            // its size.
            mLocked.ForEach(x => {
               x.IsReadOnly = isremnant ? isremnant : !canUpdateSheet;
            });

            // Grain follows the same rule: disabled for remnants and for sheets used by a layout.
            mGrain.IsEnabled = isremnant ? !isremnant : canUpdateSheet;
            AddSheetCAMSettings();
         }
      }

      /// ------------------------
      void StartRMEdit() {
         // Shows the raw-material settings for a selected thickness node. The sheet editor is
         // always hidden; a material node, or a name that finds no raw material, leaves
         // mRMPropEdit unchanged.
         if (mTree.SelectedItem.IsNull()) return;

         // turn off prop panel
         mPropEdit.Visibility = Visibility.Collapsed;

         var node = (TreeViewItem)mTree.SelectedItem;
         if (node.Tag != null) {
            var tup = node.Tag as Tuple<string, float, string>;
            if (tup != null) {
               var rm = RawMaterial.Find(tup.Item3);
               if (rm.IsNull()) return;

               var container = new DockPanel();

               // The panel is enabled only with the material permission.
               var propPanel = new SheafPanel(rm.Settings, 0, null) { FlattenContents = true, IsEnabled = Vault.CheckPermissions(EFactoryData.Mtl) };
               container.Add(propPanel);

               // add download, upload items
               var downUp = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right }.SetMargin(5, 0);

               var downup = new PXLink(XLator.XL(Str.IMPORT_EXPORT));
               downup.ToolTip = XLator.XL(Str.CSV_DOESNT_INC_ALLSS);
               downUp.Add(new TextBlock(downup).SetFont());
               container.Add(downUp, Dock.Bottom);

               mRMPropEdit.Child = container;
               // Edits are checked only when the panel's visibility changes, for example when
               // selecting a material node collapses it. A non-empty ChangeSet then flags
               // materials for saving.
               propPanel.IsVisibleChanged += (a, b) => {
                  if (propPanel.ChangeSet.Any()) mChanged |= EFactoryData.Mtl;
               };

               downup.Command = new RelayCommand(DoExportImportCAMSettings);
               mRMPropEdit.Visibility = Visibility.Visible;
            }
         }
      }

      bool DoExportImportCAMSettings(bool execute) {
         if (!execute) return true;
         // Import is offered only with the material permission.
         var tag = Vault.CheckPermissions(EFactoryData.Mtl)
            ? UI.PickOne(EGTag.ExportSettings, EGTag.ImportSettings)
            : UI.PickOne(EGTag.ExportSettings);
         if (tag == EGTag.None) return false;
         // Same tag-to-mode arithmetic as the other transfers, with its own offset.
         var path = new FileDialog((FileDialog.Mode)((int)tag - 297), "PX.FactoryDlg.DoExportImportCAMSettings." + tag.ToString()) {
            Filters = ["CSV Files|*.csv"]
         };

         if (!path.Run(this)) return false;

         // Pending changes are applied, and the raw-material editor rebuilt, before the file is
         // read or written.
         ApplyMaterialChanges();
         StartRMEdit();

         if (tag == EGTag.ExportSettings) {
            return MtlXfer.ExportCAMSettings(path.FileName);
         } else if (tag == EGTag.ImportSettings) {
            // A successful import flags materials, so they are saved when the window closes.
            if (MtlXfer.ImportCAMSettings(path.FileName)) {
               mChanged |= EFactoryData.Mtl;
               return true;
            }
         }
         return false;
      }

      /// ...................................
      void StopEditing() {
         // Commits the editor into the selected sheet and clears the selection. The sheet counts
         // as changed when it is pending in mAdded or any field differs; width and height are read
         // back only when editable, and spin values are cut to int for counts.
         if (Selected == null) return;
         mPropEdit.Visibility = Visibility.Collapsed;
         var sh = Selected.Sheet;
         bool sheetchanged = mAdded.Contains(sh);

         // Grain comes from the combo, or from the sheet when the combo has no value.
         var grain = mGrain.SelectedValue == null ? sh.Grain : (EGrain)mGrain.SelectedValue;

         // check for changes
         if (!mWidth.IsReadOnly) {
            var v = (float)mWidth.Value;
            if (!sh.Width.EQ(v)) { sh.Width = v; sheetchanged = true; }
         }
         if (!mHeight.IsReadOnly) {
            var v = (float)mHeight.Value;
            if (!sh.Height.EQ(v)) { sh.Height = v; sheetchanged = true; }
         }
         if (sh.Qty != mQty.Value) { sh.Qty = (int)mQty.Value; sheetchanged = true; }
         if (!sh.Cost.EQ((float)mCost.Value)) { sh.Cost = (float)mCost.Value; sheetchanged = true; }
         if (sh.Priority != mSheetPriority.Value) { sh.Priority = (int)mSheetPriority.Value; sheetchanged = true; }
         if (sh.Shelf != mShelf.Text.ValueOrDefault()) { sh.Shelf = mShelf.Text.ValueOrDefault(); sheetchanged = true; }
         if (sh.Comments != mComments.Text.ValueOrDefault()) { sh.Comments = mComments.Text.ValueOrDefault(); sheetchanged = true; }
         if (sh.HeatNumber != mHeatNumber.Text.ValueOrDefault()) { sh.HeatNumber = mHeatNumber.Text.ValueOrDefault(); sheetchanged = true; }
         if (sh.Grain != grain) { sh.Grain = grain; sheetchanged = true; }
         // For each machine row, a row that can be reset removes that machine's stored entry, and
         // a dirty row marks the sheet changed. Once the sheet counts as changed, an empty
         // MacInfos becomes null.
         foreach (var macVM in mMacSheetVMs) {
            var macid = macVM.Item.CAMSetting.MachineID;
            if (macVM.CanReset) sh.MacInfos.RemoveIf(x => x.MachineID == macid);
            if (macVM.IsDirty) sheetchanged = true;
            if (sheetchanged && sh.MacInfos.IsBlank()) sh.MacInfos = null;
         }

         // if changed, flag for saving
         if (sheetchanged)
            mChanged |= sh.IsRemnant() ? EFactoryData.Remnant : EFactoryData.Sheet;

         // The Selected setter never calls StopEditing, so clearing it here does not re-enter this
         // method.
         Selected = null;
         // Only the text fields are blanked; the other fields are overwritten by the next
         // StartEditing.
         if (mMaterial != null) {
            mMaterial.Text = "";
            mThickness.Text = "";
            mShelf.Text = "";
            mFilm.Text = "";
            mTreatment.Text = "";
            mSurface.Text = "";
         }
      }

      /// ===========================================================
      /// <summary>Forces dialog to open with given material</summary>
      /// -----------------------------------------------------------
      public static void SetSelected(RawMaterial rm) {
         // Stores the raw material's tuple key and sets the remembered page to SheetMat, so the
         // next instance made with the default constructor opens there and selects that node.
         if (rm == null) return;
         mLastSelected = new Tuple<string, float, string>(rm.Matl.Name, rm.Thickness, rm.Name).ToString();
         sCmd = ECmd.SheetMat;
      }
      #endregion

      #region PROPERTIES

      public string SearchText {
         get => mSearchText;
         // Each distinct value hands MakeTree to Act.Delay with 500; Enter in KeyWatch cancels
         // that and rebuilds at once.
         set {
            if (value == mSearchText) return;
            mSearchText = value;
            Act.Delay(MakeTree, 500);
         }
      }

      private readonly EnvSettings mEnv = PX.Env;
      private string mSearchText = "";
      /// <summary>
      /// Locked spin boxes (width and height) whose read-only state StartEditing sets for each
      /// sheet.
      /// </summary>
      private List<PXSpinBox> mLocked = new List<PXSpinBox>();
      readonly List<Sheet> mAdded = new List<Sheet>();
      /// <summary>
      /// Rows of the current CAM table; StopEditing reads their reset and dirty state.
      /// </summary>
      private List<MacSheetVM> mMacSheetVMs = new List<MacSheetVM>();



      #endregion

      #region DATA MEMEBERS


      /// <summary>
      /// The page remembered across instances; Mode writes it and the Loaded handler reads it.
      /// </summary>
      [PStatic] private static ECmd sCmd = ECmd.Routing;
      private static bool sAllMaterials = false;
      SheetTile mSelected;
      /// <summary>
      /// The default new-sheet size is 96 × 60 times 25.4 in metric units and 100 × 60 times 25
      /// otherwise. For example, the metric width is 96 × 25.4 = 2438.4 and the other height is 60
      /// × 25 = 1500.
      /// </summary>
      private static readonly float NewSheetWidth = PX.Unit == EUnit.Metric ? 96f * 25.4f : 100.0f * 25.0f;
      private static readonly float NewSheetHeight = PX.Unit == EUnit.Metric ? 60f * 25.4f : 60.0f * 25.0f;

      SheafPanel mSheafEdit;
      /// <summary>
      /// Data kinds awaiting save, set by the machine watch, StopEditing and the raw-material
      /// editor. ApplyMaterialChanges clears Mtl, Sheet and Remnant; OnClosed only reads Machine.
      /// </summary>
      EFactoryData mChanged;
      /// <summary>
      /// Set while a routing station event is being shown; it stops the mouse handlers from
      /// clearing the tooltip or selection.
      /// </summary>
      bool mMouseHandled;
      RoutingUI mRouteUI;
      Label LblRM;
      Label mLabelCount = UI.MakeLabel("").Set(VerticalAlignment.Top).SetMargin(6, 0, 0, 0);
      PXSearchBox mSearchBox;

      [PStatic] static ESheetSort mSort = ESheetSort.Type;
      /// <summary>
      /// SheetTile.Refresh reads this zoom factor directly.
      /// </summary>
      [PStatic] static double mScale = 0.1;
      [PStatic] static ESheetFilter mFilter = ESheetFilter.All;

      TreeView mTree;

      Border mPropEdit;
      Border mRMPropEdit;

      TextBox mMaterial;
      TextBox mThickness;
      TextBox mFilm;
      TextBox mTreatment;
      TextBox mSurface;
      PXSpinBox mWidth;
      PXSpinBox mHeight;
      PXSpinBox mQty;
      PXSpinBox mCost;
      PXSpinBox mSheetPriority;

      TextBox mShelf;
      TextBox mComments;
      TextBox mHeatNumber;

      TextBox mLytText;
      ComboBox mGrain;
      Label mLytLabel;

      /// <summary>
      /// Key of the node to reselect: a material name, or a thickness tuple's ToString.
      /// </summary>
      [PStatic] static string mLastSelected;

      /// <summary>
      /// Cached sheets for the sheet page; null means the next mount reloads them from
      /// Sheet.GetAll.
      /// </summary>
      List<Sheet> mSheets;

      PXExpander mSheetCAMExpander;
      PXCheckBox mEditAllCAMRowsCb;
      PXTable mCAMTable;

      [PStatic] static bool sEditPickedCAMRows = true;

      /// <summary>
      /// The same tile panel is reused across mounts and refilled by RefreshSheets and the add and
      /// delete commands.
      /// </summary>
      readonly WrapPanel mWrap = new() { Orientation = Orientation.Horizontal, Margin = Geo.Thk(0, 0, 8, 0) };
      #endregion
   }
}
#pragma warning restore CS0168 // Variable is declared but never used
#pragma warning restore CS0162 // Unreachable code detected
