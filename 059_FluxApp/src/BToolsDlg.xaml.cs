/*
 * Shows the bend tools of one installed catalog, or of all catalogs together, and edits tool
 * quantities in either a catalog's own inventory or a named tool list. The constructor fills the
 * collection and catalog combo boxes. Their selection handlers set mCollection and mCatalog, and
 * the first catalog selection builds the tree, tool panel and inventory panel. Every list change
 * goes through RefillList, which defers to RefillListImp; that method filters ToolsScope by tree
 * selection, quantity, search text and list membership. Panel edits arrive in OnPropChanged and
 * call Dirty, and the visible Save button then serves as the unsaved-changes flag that OkToSwitch
 * checks before switching or closing. Static fields keep the catalog index, sort order and
 * zero-quantity option from one opening of the dialog to the next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Flux.API;
using Flux.Controls;

namespace Flux.App;

///<summary>Dialog box that displays a list of available bend tools. See also BToolTree.</summary>
public partial class BToolsDlg : Window
{
    /// <summary>
    /// Tree whose selected tools limit what RefillListImp shows; created once, on the first catalog
    /// selection.
    /// </summary>
    private BToolTree mTree;
    /// <summary>
    /// Stays null until OnCatalogChanged first runs; RefillListImp does nothing while it is null.
    /// </summary>
    private BToolPanel mList;
    private BToolInventoryPanel mInvPanel;
    /// <summary>
    /// Index into BTLIndex.Installed, kept across dialog instances; RefillCatalogs clamps it before
    /// selecting it.
    /// </summary>
    private static int snCatalog;
    private BToolLibrary mCatalog;   //If null: Filter For "All Tools" Internal Collection... which is actually the union of all tools in all btl files.
    private static bool sZeroInv = true;  //true = show tools that are never loaded in current program.
    private static BToolPanel.ESort snSortBy = BToolPanel.ESort.NetLen;
    private BToolList mCollection;    //Corresponds to cbCollection.SelectedItem
    /// <summary>
    /// 0 is the inventory entry, 1..BToolLists.All.Length are named lists, and the last entry
    /// creates a new list; IsToolList depends on this value.
    /// </summary>
    private int mCollectionIdx = -1;  //Aligns with cbCollection
    /// <summary>
    /// While true, OnCollectionChanged only records the index, so selections set from code don't
    /// prompt or switch collections.
    /// </summary>
    private bool mIgnoreEvent;
    private BToolListFilter mFilterSpec;
    /// <summary>
    /// Tool to reselect after a collection switch; RefillListImp uses it once and clears it.
    /// </summary>
    private BTool mOldTool;
    private BToolSearchFilter mSearchFilter = new BToolSearchFilter("");
    private bool mFilenameValid;
    private LazyCall _refill;
    /// <summary>
    /// Tool to select after the next refill; RefillCatalogs also uses its owner to choose the
    /// starting catalog, and RefillListImp clears it.
    /// </summary>
    private BTool mPreloadTool;
    private FXSearchBox mSearch;
    /// <summary>
    /// Set by saves and by catalog or import actions; OnClosing then tells the machine and document
    /// tab that bend tools changed.
    /// </summary>
    private bool mChanged;
    /// <summary>
    /// Filename of the collection when it was assigned, so OnSaveClicked can delete the old file
    /// after a rename.
    /// </summary>
    private string mOldFilename;

    ///<summary>Creates the dialog; if a mount is given, its tool is preselected.</summary>
    public BToolsDlg(BendMount mount)
    {
        InitializeComponent();
        FX.SetWindowPositionFromTopLeft(this, 96, 96);
        ALib.InitWindow(this, FXWindow.EFlag.btnMinimize);

        // The translucent background is used unless the boost command is DATAMANAGEMENT, compared
        // case-insensitively.
        if(!BA.BoostCmd.EqualsIC("DATAMANAGEMENT"))
            Background = FBrush.TranslucentBgrd;

        Translate();
        // Called with no name, so the collection combo gets its items but no selection;
        // OnCollectionChanged just records index -1.
        RefillCollections();
        imgRename.Source = UI.GetUIIcon("pencil", 16);
        imgRename.ToolTip = 1139.XL();
        imgRename.MouseDown += (s,e) => StartRenaming();
        imgOK.Source = UI.GetUIIcon("correct", 16);
        imgOK.MouseDown += (s,e) => StopRenaming(true);
        imgCancel.Source = UI.GetUIIcon("wrong", 16);
        imgCancel.MouseDown += (s,e) => StopRenaming(false);

        // The selected index is later cast straight to BToolPanel.ESort, so the order of the split
        // translated items must match that enum.
        cbSortBy.ItemsSource = 1142.XLSplit();
        cbSortBy.SelectedIndex = (int) snSortBy;
        slScale.Value = BToolPanel.sScale;

        bdrSearchBox.Child = mSearch = new FXSearchBox();
        mSearch.TextBox.TextChanged += (s,e) => OnSearchChanged();

        Closing += OnClosing;

        // Set before RefillCatalogs so the catalog that owns the mount's tool is the one selected.
        if(mount != null)
            mPreloadTool = mount.Tool;
        // Selecting a catalog here fires OnCatalogChanged, which builds the panels while
        // Collection is still null.
        RefillCatalogs();

        chkZero.IsChecked = sZeroInv;
        // Handlers are attached after IsChecked is set, because setting it to true raises Checked
        // and would trigger an extra refill.
        chkZero.Checked   += (s,e) => RefillList();
        chkZero.Unchecked += (s,e) => RefillList();
        btnSort.Click     += (s,e) => RefillList();
        cbSortBy.SelectionChanged += (s,e) => RefillList();

        //Set starting tool collection
        BToolList c = PartEditor.Current?.Part?.BendTech?.Inventory;
        if(c != null)
        {
            // A named list used by the current part becomes the starting collection; the all-tools
            // inventory falls through to index 0.
            if(!c.IsAllTools) cbCollection.SelectedItem = c.Name;
        }
        // Selecting an index fires OnCollectionChanged, which assigns Collection and fills the
        // tool list.
        if(cbCollection.SelectedIndex == -1) cbCollection.SelectedIndex = 0;
    }

    ///<summary>Shows the dialog; if a mount is given, its tool is preselected.</summary>
    public static void Run(BendMount bm=null) => BA.RunDialog(new BToolsDlg(bm));

    ///<summary>Prompts the user to pick a new catalog to install. Returns true if one was added.
    ///onlyCheck: Just checks whether there are any to add. Does not prompt.</summary>
    private bool AddCatalog(bool onlyCheck=false)
    {
        // Compares the manifest against installed catalogs. With onlyCheck it only reports whether
        // any candidate exists, which RefillCatalogs uses to decide whether to show the add entry.
        IList<BTLIndex> installed = BTLIndex.Installed;
        List<BTLIndex> catalogs = new List<BTLIndex>();

        //Get all of the possible catalogs from the manifest
        List<string> manifest = BA.OpenRead("btool:manifest.txt").ReadAllLines(); //Could be built-in data or development file
        foreach(string ssLine in manifest)
        {
            // Only lines with exactly four CSV fields become candidates; ids that are already
            // installed or that Permit rejects are skipped.
            string[] ss = ssLine.SplitCSV();
            if(ss.Length == 4)
            {
                var idx = new BTLIndex(ss[0].ToInt(), ss[1], ss[2].ToInt(), "", ss[3].ToInt());
                if(installed.Any(a => a.Id == idx.Id)) continue;
                if(!Permit.IsBTLibValid(idx.Id)) continue;
                catalogs.Add(idx);
            }
        }

        if(catalogs.Any() && !onlyCheck)
        {
            //If multiple prompt, list them
            catalogs = catalogs.OrderBy(a => a.Name).ToList();
            int i = UI.PickOne(catalogs.Select(a => $"{a.Name} ({a.Tools})"));
            // If the pick is outside the list, the catalog combo goes back to the current catalog
            // so the add entry doesn't stay selected.
            if(i.Between(0, catalogs.Count-1))
            {
                int id = catalogs[i].Id;
                BToolLibrary.Install(id, catalogs[i].Name, true);
                // Points snCatalog at the new catalog so the following RefillCatalogs selects it.
                snCatalog = BTLIndex.Installed.IndexOf(a => a.Id == id);
                RefillCatalogs();
            }
            else cbCatalogs.SelectedIndex = BTLIndex.Installed.IndexOf(a => a.Id == mCatalog.Id);
        }
        return catalogs.Any();
    }

    /// <summary>
    /// Set as the tool panel's InventoryAdder. It selects the tool, then adds default quantities
    /// (tool list), adds one set (catalog inventory) or zeroes it, recaches the quantities into the
    /// tools and shows Save.
    /// </summary>
    private void AddDefaultInventory(BTool tool, bool add)
    {
        mList.SelectedTool = tool;
        mInvPanel.SetTool(tool, IsToolList);
        if(add)
        {
            if(IsToolList)
                mInvPanel.DoAddDefault(); //adds default qtys to the list
            else
                mInvPanel.DoAddOneSet(); //adds sets to the catalog
        }
        else mInvPanel.DoZeroInventory();
        Collection.CacheIntoBTools();
        Dirty();
    }

    ///<summary>Gets the current set of Tools based on the selected Catalog.</summary>
    private List<BTool> ToolsScope
    {
        get
        {
            // With no catalog, builds a new list from every installed catalog's tools on each
            // call.
            if(mCatalog != null) return mCatalog.Tools;
            return BTLIndex.Installed.SelectMany(a => BToolLibrary.Get(a.Id, true).Tools).ToList();
        }
    }

    ///<summary>For the current catalog, gets the current inventory that goes with it. Used when reverting or copying back.</summary>
    private BToolList ToolsInventory
    {
        get
        {
            // With no catalog, returns a new combined BToolList on each call, so the Collection
            // setter's reference check never treats two results as the same.
            if(mCatalog != null) return mCatalog.Inventory;
            return new BToolList(BTLIndex.Installed.Select(a =>
                BToolLibrary.Get(a.Id, true).Inventory));
        }
    }

    ///<summary>Changes selected catalog. When null, lists all tools of all catalogs (mCatalog).</summary>
    private void OnCatalogChanged(object sender, SelectionChangedEventArgs e)
    {
        int i = cbCatalogs.SelectedIndex;
        // Index -1 appears while RefillCatalogs swaps the items, so that case is ignored.
        if(i < 0) return;
        // Items are the installed catalogs 0..N-1, then either the all-tools entry (tool lists) or
        // the optional add entry (inventory). Example: 3 installed in inventory mode puts add at
        // 3; in tool-list mode index 3 is all tools and gives mCatalog null.
        if(i == BTLIndex.Installed.Count + (IsToolList ? 1 : 0))
        {
            AddCatalog();
            return;
        }
        else if(i >= BTLIndex.Installed.Count)
            mCatalog = null;
        else
        {
            BTLIndex real = BTLIndex.Installed[snCatalog = i];
            mCatalog = BToolLibrary.Get(real.Id, true); //safer than saving a reference
            // In inventory mode the edited collection follows the catalog, so it switches to that
            // catalog's inventory.
            if(cbCollection.SelectedIndex == 0) Collection = ToolsInventory;
            mInvPanel?.SetTool(null);
        }

        // The first call builds the tree and both panels; later calls only give the tree the new
        // scope and refill.
        if(mList == null)
        {
            bdrTree.Child = mTree = new BToolTree(ToolsScope);
            mTree.SelectedItemChanged += (s,ee) => RefillList();
            bdrTools.Child = mList = new BToolPanel
            {
                Scaling = slScale.Value, NoPreview = true, ShowPriority = true
            }.PWatch(OnPropChanged);
            mList.InventoryAdder = AddDefaultInventory;
            // The panel's callback clears its tool and refills the list.
            bdrInventory.Child = mInvPanel = new BToolInventoryPanel(Collection,
                () => { mInvPanel.SetTool(null); RefillList(); }
            ).PWatch(OnPropChanged);
        }
        else
        {
            mTree.Tools = ToolsScope;
            RefillList();
        }
    }

    private void RefillCatalogs()
    {
        //Default values: Refresh the list of catalogs
        List<string> items = BTLIndex.Installed.Select(
            a => $"{a.Id:D2}. {a.Name}").ToList();
        // Clamped before the extra entries are added, so the remembered index stays on a real
        // catalog.
        snCatalog = snCatalog.Clamp(0, items.Count-1);

        if(IsToolList)
            items.Add(4723.XL());
        else
        {
            if(Permit.ForeignBTools && AddCatalog(true)) //Check for additional catalogs
                items.Add(1144.XL());
        }

        // Clearing the selection first makes OnCatalogChanged return early while ItemsSource is
        // replaced.
        cbCatalogs.SelectedIndex = -1;
        cbCatalogs.ItemsSource = items;
        if(mPreloadTool != null)
        {
            // A preloaded tool overrides the remembered catalog with the one named as its owner.
            int i = BTLIndex.Installed.IndexOf(a => a.Name == mPreloadTool.Owner.Name);
            if(i != -1) snCatalog = i;
        }
        if(IsToolList)
        {
            // Tool lists start on the last entry, the all-tools entry, so the list is checked
            // against every catalog.
            cbCatalogs.SelectedIndex = cbCatalogs.Items.Count - 1;
        }
        else cbCatalogs.SelectedIndex = snCatalog;
    }

    ///<summary>If this catalog has been installed, removes it from the program.</summary>
    private void RemoveCatalog()
    {
        string message = 785.XL(mCatalog.Name) + "\n\n" + 64.XL();
        if(MsgBox.Display(MsgBox.EStyle.OKCancel, 829.XL(), message, this) == MsgBox.EResult.OK)
        {
            // Install with false uninstalls it; RefillCatalogs then re-clamps snCatalog and
            // reselects.
            BToolLibrary.Install(mCatalog.Id, mCatalog.Name, false);
            RefillCatalogs();
        }
    }

    private BToolList Collection
    {
        get => mCollection;
        set
        {
            // Assigning the same reference does nothing. A null value is stored without touching
            // the panel or rename box.
            if(mCollection == value) return;
            mCollection = value;
            if(value != null)
            {
                if(mInvPanel != null) mInvPanel.Inventory = value;
                // Recorded here so a later save can tell whether the file name changed.
                mOldFilename = value.Filename;
                txtRename.Text = value.Name;
            }
        }
    }

    private void NewToolList()
    {
        BToolList c = new BToolList();
        // The new list gets a generated filename and is added at once, with no prompt.
        c.Filename = BToolLists.GetNewName(); //Creates a Random Name... no confirm
        BToolLists.Add(c);
        RefillCollections(c.Name); //Selects it in the combobox.
    }

    private bool OkToSwitch()
    {
        // The Save button is visible only when there are unsaved edits, so a hidden button means
        // nothing to lose.
        if(!btnSave.IsVisible) return true;
        var ret = MsgBox.Display(MsgBox.EStyle.YesNoCancel,
            1151.XL(), //Changes to current catalog
            1157.XL(),
            this
        );
        // Yes saves, No reverts, and Cancel returns false so the caller stays on the current
        // collection.
        switch(ret)
        {
            case MsgBox.EResult.Yes:
                OnSaveClicked(null, null);
                break;

            case MsgBox.EResult.No:
                RevertChanges();
                break;

            default: //Cancel
                return false;
        }
        return true;
    }

    ///<summary>Switch active Collection</summary>
    private void OnCollectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if(mIgnoreEvent || cbCollection.SelectedIndex == -1)
        {
            // Even ignored events keep mCollectionIdx matched to the combo.
            mCollectionIdx = cbCollection.SelectedIndex;
            return;
        }
        if(!OkToSwitch())
        {
            // mIgnoreEvent is held through PropMemo for this scope while the combo is put back on
            // the current collection, so this handler doesn't run the switch again.
            using var _ = new PropMemo(this, nameof(mIgnoreEvent), true);
            cbCollection.SelectedItem = Collection.Name;
            return;
        }

        mCollectionIdx = cbCollection.SelectedIndex;
        // An index past the named lists is the new-list entry. Example: with 2 lists the items are
        // inventory, L1, L2, new, and index 3 > 2 creates a list.
        if(mCollectionIdx > BToolLists.All.Length)
            { NewToolList(); return; }

        // The selected tool is kept so RefillListImp can reselect it in the new collection.
        mOldTool = Tool;
        Collection = BToolLists.Find((string) cbCollection.SelectedItem) ?? ToolsInventory;

        // Runs after Collection is set, because IsToolList decides which extra catalog entry
        // appears.
        RefillCatalogs();
        chkZero.Content = (IsToolList ? 1169 : 1168).XL();
        imgRename.Show(IsToolList);
        dockUsage.Show(IsToolList);

        if(mCollectionIdx > 0)  //Not inventory
        {
            Collection = BToolLists.All.FirstOrDefault(a => a.Name == (string) cbCollection.SelectedItem)
                ?? ToolsInventory;
            // If no tool in the list is in the current scope, the catalog switches to the owner of
            // the list's first tool.
            if(!Collection.Tools.Intersects(ToolsScope) && Collection.Tools.Any())
            {
                var catalog = Collection.Tools.First().Owner;
                cbCatalogs.SelectedIndex = BTLIndex.Installed.IndexOf(a => a.Id == catalog.Id);
            }
            // The old filter's Updated handler is removed so it can no longer mark the dialog
            // dirty.
            if(mFilterSpec != null) mFilterSpec.Updated = null;
            bdrFilterFrame.Child = mFilterSpec = new BToolListFilter(Collection);
            mFilterSpec.Update();
            // Subscribed after the first Update so that initial Update doesn't show Save.
            mFilterSpec.Updated += () => Dirty();
        }
        else Collection = ToolsInventory;
        RefillList();
    }

    private void OnRenameKeydown(object sender, KeyEventArgs e)
    {
        // Escape cancels and Return commits only a valid name; other keys return before Handled is
        // set, so the text box still gets them.
        switch(e.Key)
        {
            case Key.Escape:
                StopRenaming(false);
                break;

            case Key.Return:
                if(mFilenameValid)
                    StopRenaming(true);
                break;

            default:
                return;
        }
        e.Handled = true;
    }

    private void OnRenaming(object sender, TextChangedEventArgs e)
    {
        int err = 0;
        string newName = txtRename.Text;
        // Keeping the current name (ignoring case) is always valid. Otherwise 838 marks an invalid
        // filename, and 839 replaces it when another list already has the name, because that check
        // runs last.
        if(!newName.EqualsIC(Collection.Name))
        {
            if(!FX.IsFilenameValid(newName)) err = 838; //Invalid first character. Not a-z A-Z or _
            if(BToolLists.All.Any(a => a.Name.EqualsIC(newName)))
                err = 839; //This name is already in use.
        }
        if(err == 0)
        {
            txtRename.Background = FBrush.CtrlBgrd;
            txtRename.ToolTip = null;
            // This flag is what StopRenaming and the Return key check before committing.
            mFilenameValid = true;
        }
        else
        {
            txtRename.Background = FBrush.CtrlErrBgrd;
            txtRename.ToolTip = err.XL();
            mFilenameValid = false;
        }
    }

    private void OnScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Stored in the static so the next dialog opens at the same scale.
        BToolPanel.sScale = e.NewValue;
        if(mList != null) mList.Scaling = e.NewValue;
    }

    private void RefillCollections(string select=null)
    {
        // "?" means reselect the current collection by name.
        if(select == "?") select = Collection.Name; //preserve selection after refill
        List<string> all = BToolLists.All.Select(a => a.Name).ToList();
        // The translated inventory entry goes first and the new-list entry last, matching the
        // index rules in OnCollectionChanged.
        all.Insert(0, 1140.XL());
        all.Add(1146.XL());
        cbCollection.ItemsSource = all;
        // An unknown name falls back to the first entry; a null name leaves nothing selected.
        // Setting SelectedItem fires OnCollectionChanged unless mIgnoreEvent is set.
        if(!select.IsBlank() && !all.Contains(select)) select = all[0];
        cbCollection.SelectedItem = select;
    }

    private void ResetToolList()
    {
        string name = Collection.Name;
        // For the all-tools inventory, the prompt names the catalog instead of the collection.
        if(Collection.IsAllTools) name = mCatalog.Name;

        var message =
            1199.XL(Collection.ToolCount, name);
        var ret = MsgBox.Display(MsgBox.EStyle.OKCancel, 902.XL(), message, this);
        if(ret == MsgBox.EResult.OK)
        {
            // Flushes only after OK, then refills and shows Save so the reset can still be
            // reverted.
            Collection.Flush();
            RefillList();
            Dirty();
        }
    }

    ///<summary>Refills list, but is lazy about it.</summary>
    private void RefillList()
    {
        // Created on first use; checkbox, sort, search, tree and panel changes all go through
        // here.
        _refill ??= new LazyCall(RefillListImp);
        _refill.Exec();
    }

    private void RefillListImp()
    {
        // Does nothing until the panels exist and a collection is chosen.
        if(mList == null || mCollection == null) return;
        var items = new List<BToolPanel.Item>();

        //Save configuration
        HashSet<BTool> setTools = mTree.SelectedTools.ToHashSet();
        // Copies the checkbox and sort into the statics so they carry over to the next dialog.
        sZeroInv = chkZero.IsChecked.Value;
        snSortBy = (BToolPanel.ESort) cbSortBy.SelectedIndex;
        BTool old = Tool;

        //Set up filters and inventory info
        List<BTool> tools = ToolsScope;
        // Zeroes every tool in scope first, so tools missing from the current collection don't
        // keep a length cached from an earlier one.
        foreach(var t in tools) t.InventoryLen = 0;
        Collection.CacheIntoBTools(); //BTool::InventoryLen now contains qty for current Collection from 0 to N
        BToolList inv = ToolsInventory;
        bool isToolList = IsToolList;

        foreach(var t in tools)
        {
            // A tool is dropped if it has no quantity while zero tools are hidden, is not selected
            // in the tree, fails the search, or (for tool lists) is absent from the catalog
            // inventory.
            if(!sZeroInv && t.InventoryLen == 0) continue;
            if(!setTools.Contains(t)) continue;
            if(!mSearchFilter.Matches(t)) continue;
            if(isToolList && !inv.Has(t)) continue;
            var item = new BToolPanel.Item(t);
            // Zero-quantity tools that are still shown are flagged NeverLoaded.
            if(t.InventoryLen == 0) item.Issue = EBATIssue.NeverLoaded; //Subtle hint
            items.Add(item);
        }

        items.Sort(new BToolPanel.ItemComparer(snSortBy));
        // Flags the search box only when there is search text and nothing matched.
        mSearch.Error = !mSearch.Text.IsBlank() && items.Count == 0;
        lblTools.Text = 1143.XL() + $" ({items.Count})";
        mList.Items = items;
        // A single result is selected automatically.
        if(items.Count == 1) mPreloadTool = items[0].Tool;
        if(mPreloadTool != null)
        {
            mList.SelectedTool = mPreloadTool;
            mInvPanel.SetTool(mPreloadTool, IsToolList);
        }
        // The list was just sorted; OnPropChanged shows the button again when an edit may change
        // the order.
        btnSort.Hide();
        if(mOldTool != null)
        {
            // The old tool is restored only if it is still listed. SetTool(null) first makes the
            // panel reload even when the tool is unchanged.
            if(!items.Any(a => a.Tool == mOldTool)) mOldTool = null;
            mInvPanel.SetTool(null, IsToolList);
            mInvPanel.SetTool(mOldTool, IsToolList);
            mOldTool = null;
        }
        mPreloadTool = null;
    }

    private void OnSearchChanged()
    {
        BToolSearchFilter sf = new BToolSearchFilter(mSearch.Text);
        // An equivalent filter causes no refill.
        if(sf.EQ(mSearchFilter)) return;
        mSearchFilter = sf;
        RefillList();
    }

    ///<summary>Start renaming the current collection.</summary>
    private void StartRenaming()
    {
        // The text box is sized to overlay the combo it temporarily replaces.
        txtRename.Width = cbCollection.ActualWidth;
        txtRename.Height = cbCollection.ActualHeight;
        txtRename.Text = Collection.Name;
        cbCollection.Hide();
        imgRename.Hide();
        imgOK.Show();
        imgCancel.Show();
        txtRename.Show();
        txtRename.SelectAll();
        txtRename.Focus();
    }

    ///<summary>Stops renaming the current collection. With commit, applies the new name if it is valid.</summary>
    private void StopRenaming(bool commit)
    {
        // A commit is refused while the name is invalid, and the editor stays open.
        if(commit && !mFilenameValid) return;
        if(commit) Collection.Name = txtRename.Text;
        else txtRename.Text = Collection.Name;
        txtRename.Hide();
        imgOK.Hide();
        imgCancel.Hide();
        // The combo is refilled with events ignored so reselecting the renamed list doesn't prompt
        // or switch collections.
        mIgnoreEvent = true;
        RefillCollections("?"); //Preserve selection.
        mIgnoreEvent = false;
        cbCollection.Show();
        imgRename.Show();
        // The new name is written to disk only on Save, so only a commit marks the dialog dirty.
        if(commit) Dirty();
    }

    private BTool Tool => mList?.SelectedTool;

    private void DeleteToolList()
    {
        string s = 1149.XL(Collection.Name, Collection.ToolCount) + "\n" + 64.XL();
        if(MsgBox.EResult.OK == MsgBox.Display(MsgBox.EStyle.OKCancel, 842.XL(), s))
        {
            // After removal the old name is no longer listed, so "?" falls back to the first
            // entry, the inventory.
            BToolLists.Remove(Collection);
            RefillCollections("?"); //"?" preserves previous selection in the list.
        }
    }

    private void ExportTool(EGTag tag)
    {
        string fileType;
        switch(tag)
        {
            case EGTag.cmd_BToolExportARV: fileType = "Bend tool ARV files|*.arv"; break;
            case EGTag.cmd_BToolExportBTD: fileType = "Bend tool BTD files|*.btd"; break;
            case EGTag.cmd_BToolExportDLD: fileType = "Syrerel DLD files|*.dld"; break;
            default:                       fileType = "DXF files|*.dxf"; break;
        }
        var t = Tool;
        // Takes the last four characters of the filter, e.g. "*.arv" gives ".arv", as the default
        // extension.
        string suffix = fileType.Substring(fileType.Length-4, 4), fileName;
        fileName = FX.SanitizeFilename(t.Name + suffix);
        // DLD and BTD exports use file names from their writers instead of the sanitized tool
        // name.
        if(tag == EGTag.cmd_BToolExportDLD)
            fileName = ToolDLDExporter.GetFileName(Tool);
        else if(tag == EGTag.cmd_BToolExportBTD)
            fileName = BToolBTDWriter.GetFileName(Tool);
        var fd = new FileDialog(FileDialog.Mode.SaveFile, FileDialog.EPath.BendTools) {
            Filters = [fileType], RenderThumbnail = OpenFileThumbnails.Render, FileName = fileName };
        if(!fd.Run(this)) return;
        fileName = fd.FileName;

        try
        {
            switch(tag)
            {
                case EGTag.cmd_BToolExportARV: t.ExportARV(fileName); break;
                case EGTag.cmd_BToolExportBTD: BToolBTDWriter.Export(t, fileName); break;
                // DLD export gets only the chosen folder, not the file name.
                case EGTag.cmd_BToolExportDLD: t.ExportDLD(Path.GetDirectoryName(fileName)); break;
                case EGTag.cmd_BToolExportDXF: new BToolDXFWriter(t).Export(fileName); break;
            }
            FX.Out(EOut.pOk, 904, fileName); //Tool exported to %FN%
        }
        catch(Exception ex) { FX.Out(EOut.pError, 905, ex.Message); }
    }

    /// <summary>
    /// True when a collection is set and the combo is past the inventory entry; the new-list entry
    /// never stays selected because NewToolList reselects.
    /// </summary>
    public bool IsToolList => Collection != null && mCollectionIdx > 0;

    private void ImportTool(EGTag tag)
    {
        string fileType = null;
        switch(tag)
        {
            case EGTag.cmd_BToolImportARV: fileType = "Bend tool ARV files|*.arv"; break;
            case EGTag.cmd_BToolImportBTD: fileType = "Bend tool BTD files|*.btd"; break;
            case EGTag.cmd_BToolImportDXF: fileType = "DXF files|*.dxf"; break;
        }
        // Only the ARV, BTD and DXF import tags have a filter; any other tag returns.
        if(fileType == null) return;
        var fd = new FileDialog(FileDialog.Mode.OpenFile, FileDialog.EPath.BendTools) {
            Filters = [fileType], MultiSelect = true, RenderThumbnail = OpenFileThumbnails.Render };
        if(!fd.Run(this)) return;
        // Stops if the import dialog reports failure or is cancelled; otherwise imported tools are
        // shown in the custom catalog.
        if(!BToolArvDlg.Run(fd.FileNames.ToArray())) return;
        RefillandSwitchToCustom();
        RefillCatalogs();
    }

    ///<summary>Switch to the custom catalog, and refill combobox lists.</summary>
    public void RefillandSwitchToCustom()
    {
        IList<BTLIndex> installed = BTLIndex.Installed;
        // The custom catalog is the installed one with Id 0; nothing happens if it is missing.
        int i = installed.IndexOf(a => a.Id == 0);
        if(i == -1) return;
        cbCatalogs.SelectedIndex = -1;
        // Lists only the installed catalogs, without the extra entry; ImportTool calls
        // RefillCatalogs afterwards to rebuild the full list.
        cbCatalogs.ItemsSource = installed.Select(a => $"{a.Id:D2}. {a.Name}").ToList();
        cbCatalogs.SelectedIndex = snCatalog = i;
        BToolLists.Flush(); //This is to reset counting tools per list...
        RefillCollections("?");
    }

    private void ImportToolList()
    {
        string filename;
        if(FX.GetOpenFilename(this, FileDialog.EPath.BToolLists, out filename))
        {
            var tcl = BToolLists.Import(filename);
            // Selects the imported list by its name, which fires OnCollectionChanged.
            RefillCollections(tcl.Name);
        }
    }

    private void CreateTool() => BToolCreatorDlg.Run();

    private void OnActionsClicked(object sender, RoutedEventArgs e)
    {
        // Unsaved edits are saved or reverted first, so actions never run on a dirty collection.
        if(!OkToSwitch()) return;

        //Setup actions for dropdown list
        List<EGTag> items = new ();
        if(!IsToolList && Permit.ForeignBTools) //Probably licensed to add tools.
        {
            items.Add(EGTag.cmd_BToolCatalogAdd);                                    //"Add catalog..."
            // Removal needs more than one catalog with Id above 0, and the current catalog must
            // not be Id 0.
            if(BTLIndex.Installed.Where(a => a.Id > 0).Many() && mCatalog.Id > 0)      //More than one, and not sticky catalog
                items.Add(EGTag.cmd_BToolCatalogRemove);                             //"Remove catalog..."
            items.Add(EGTag.cmd_BToolSeparator);
        }
        // The catalog with Id 1 can't be removed while any installed machine index uses tools.
        if(!IsToolList && mCatalog.Id == 1) //Factory Tool Set
        {
            if(MCIndex.Installed.Any(a => a.UsesTools))
                items.Remove(EGTag.cmd_BToolCatalogRemove);  //"Remove catalog..."
        }
        items.AddM(EGTag.cmd_BToolNewToolList, EGTag.cmd_BToolDuplicateToolList);
        if(IsToolList)
            items.Add(EGTag.cmd_BToolDeleteToolList);                                //"Delete tool collection"
        items.AddM(EGTag.cmd_BToolSaveToolList, EGTag.cmd_BToolLoadToolList,
                   EGTag.cmd_BToolSeparator);                                        //"Save/Load collection..."
        items.Add(EGTag.cmd_BToolImportARV);
        if(Experimental.BtdImportExport)
            items.Add(EGTag.cmd_BToolImportBTD);
        items.Add(EGTag.cmd_BToolImportDXF);
        if(Experimental.BendToolCreator)
            items.Add(EGTag.cmd_BToolCreateNew);                                     //"Create new bend tool"

        items.AddM(EGTag.cmd_BToolSeparator, EGTag.cmd_BToolResetToolList);
        if(Tool != null)
        {
            // Tools with a BTD file in the archive export as BTD, plus ARV for developers; other
            // tools get ARV, DLD or DXF depending on what the writers accept.
            if(Experimental.BtdImportExport && BToolBTDWriter.HasFileInArchive(Tool))
            {
                items.Add(EGTag.cmd_BToolExportBTD);
                if(Permit.Developer) items.Add(EGTag.cmd_BToolExportARV);
            }
            else
            {
                if(ToolARVWriter.CanWrite(Tool)) items.Add(EGTag.cmd_BToolExportARV);
                if(ToolDLDExporter.CanWrite(Tool) && Experimental.BToolExportDLD) items.Add(EGTag.cmd_BToolExportDLD);
                items.Add(EGTag.cmd_BToolExportDXF);
            }
        }
        items.AddM(EGTag.cmd_BToolSeparator, EGTag.cmd_BToolCancel);
        var ans = UI.PickOne(items.ToArray());
        switch(ans)
        {
            case EGTag.cmd_BToolCatalogAdd: AddCatalog(); break;
            case EGTag.cmd_BToolCatalogRemove: RemoveCatalog(); break;
            case EGTag.cmd_BToolImportARV:
            case EGTag.cmd_BToolImportDXF:
            case EGTag.cmd_BToolImportBTD: ImportTool(ans); break;
            case EGTag.cmd_BToolCreateNew: CreateTool(); break;
            case EGTag.cmd_BToolExportARV:
            case EGTag.cmd_BToolExportDXF:
            case EGTag.cmd_BToolExportDLD:
            case EGTag.cmd_BToolExportBTD: ExportTool(ans); break;

            case EGTag.cmd_BToolNewToolList: NewToolList(); break;
            case EGTag.cmd_BToolDuplicateToolList:
                // The clone's name is selected, then the rename editor opens and Save is shown for
                // it.
                RefillCollections(BToolLists.Clone(Collection));
                StartRenaming();
                Dirty();
                break;
            case EGTag.cmd_BToolResetToolList: ResetToolList(); break;
            case EGTag.cmd_BToolDeleteToolList: DeleteToolList(); break;
            case EGTag.cmd_BToolSaveToolList:
                if(FX.GetSaveFilename(this, FileDialog.EPath.BToolLists, out string filename))
                    AuCurl.Save(Collection, filename);
                break;

            case EGTag.cmd_BToolLoadToolList: ImportToolList(); break;
        }
        // These actions change the tool data or catalogs, so closing must notify listeners.
        if(ans is EGTag.cmd_BToolLoadToolList or EGTag.cmd_BToolCatalogRemove
            or EGTag.cmd_BToolCatalogAdd or EGTag.cmd_BToolResetToolList
            or EGTag.cmd_BToolImportARV or EGTag.cmd_BToolImportDXF)
            mChanged = true;
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        if(!IsToolList)
        {
            // In inventory mode the edited collection is assigned back as the catalog's inventory.
            mCatalog.Inventory = Collection;
        }
        else
        {
            // The list counts as unfiltered when there is no filter control or its filter is
            // empty.
            Collection.Unfiltered = mFilterSpec == null || mFilterSpec.IsEmpty;
            Collection.SaveTo(BToolLists.Dir + "/" + txtRename.Text + ".btools");
            // If the name changed since the collection was assigned, the old file is marked
            // deleted and removed.
            if(!mOldFilename.IsBlank())
            {
                string oldName = Path.GetFileName(mOldFilename);
                string newName = Path.GetFileName(Collection.Filename);
                if(!oldName.EqualsIC(newName)) //Name is different. Rename.
                {
                    FBoost.SetDeleted("BendTools/Lists/" + oldName);
                    BA.DeleteFile(BToolLists.Dir + "/" + oldName);
                }
                mOldFilename = Collection.Filename;
            }
            // Flushes, clears any deleted mark on the new file name, and reports the config
            // change; the list is then looked up again by name.
            BToolLists.Flush();
            FBoost.SetDeleted("BendTools/Lists/" + txtRename.Text + ".btools", false);
            Hub.ConfigChanged.Invoke();
            Collection = BToolLists.Find(txtRename.Text); //Needed in case the name was sanitized.
        }
        mChanged = true;
        // Clears the Save button, which is what OkToSwitch treats as the dirty state.
        Dirty(false);
    }

    /// <summary>
    /// Shows or hides Save and sets its tooltip to name the catalog (inventory mode) or the tool
    /// list.
    /// </summary>
    private void Dirty(bool dirty=true)
    {
        // Save is offered only for dirty collections.
        btnSave.Show(dirty);
        if(!IsToolList)
            btnSave.ToolTip = $"{1147.XL()} {mCatalog.Name} {1148.XL()}"; //"Save adjustments for catalog " + _bt.Filename + " ..."
        else
            btnSave.ToolTip = 1147.XL() + " " + Collection.Name; //"Save inventory to collection " + _bt.Filename + " ..."
    }

    private void OnPropChanged(object sender, EProp prop)
    {
        switch(prop)
        {
            // A quantity edit recomputes the tool's length from the collection and offers Sort
            // when the order is by priority.
            case EProp.Xqty:
                Tool.InventoryLen = Collection.GetLength(Tool);
                mList.UpdatePriorityUI(Tool);
                if(snSortBy == BToolPanel.ESort.Priority) btnSort.Show();
                Dirty();
                break;

            // A penalty edit copies the tool's NPenalty into the collection and offers Sort when
            // the order is by velocity.
            case EProp.Xpenalty:
                mInvPanel.SetTool(Tool, IsToolList);
                Collection.SetPenalty(Tool, Tool.NPenalty);
                if(snSortBy == BToolPanel.ESort.Velocity) btnSort.Show();
                Dirty();
                break;

            case EProp.Xselection: //Catalog count has changed on the inventory tab
                mInvPanel.SetTool(Tool, IsToolList);
                break;
        }
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        // Canceling the save prompt keeps the window open.
        if(!OkToSwitch()) { e.Cancel = true; return; }
        BToolLists.Flush();
        // The machine and document tab are told about bend-tool changes only when something was
        // saved or changed.
        if(mChanged)
        {
            BendMachine.BendToolsChanged();
            DocumentTab.It.BendToolsChanged();
        }
    }

    private void RevertChanges()
    {
        if(!IsToolList)
        {
            mCatalog.Inventory = null; //Copy old inv in
        }
        else if(!Collection.Filename.IsBlank() && !BA.ExistsRead(Collection.Filename))
        {
            BToolLists.Flush();         //Currently it's useless so clear it.
            btnSave.Show(false);
            RefillCollections((string) cbCollection.SelectedItem);
        }
        else
        {
            BToolLists.Revert(Collection);
        }
        Dirty(false);
    }

    private void Translate()
    {
        // Each string pairs a control name with a text id, separated by '|'.
        this.TranslateCtrls("cCaption|1151|lblCollection|1152|lblSort|512|lblScale|514|btnActions|1153");
        this.TranslateCtrls("btnSave|1154|btnSort|1155|lblCatalogs|789|lblInventory|1156");
        this.TranslateCtrls("chkZero|1168|lblUseWhen|4226");
    }
}
