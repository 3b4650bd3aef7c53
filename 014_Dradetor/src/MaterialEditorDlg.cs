/*
 * Provides a dialog for editing materials. On the left is a searchable tree of materials and their
 * raw materials, in the middle a grid bound to the selected node, and on the right links that
 * export or import bend materials and aliases as CSV. The root MtlNode builds the whole tree once,
 * and its nodes share one alias dictionary. Selecting a node rebuilds the grid for it, and text
 * typed in the search box goes to the root's SearchText, which filters the tree. Edits stay in the
 * nodes until Run, after a dialog that was not cancelled, writes dirty values back into Material
 * and RawMaterial objects and saves them.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static Dradetor.Theme;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Dradetor.Controls;

namespace Dradetor;

public class MaterialEditorDlg : PXWindow
{
    /// <summary>
    /// Root of the tree, created in the constructor. It loads every material node and receives the
    /// search text.
    /// </summary>
    MtlNode?            mRoot;
    /// <summary>
    /// Editor grid for the selected node, rebuilt from scratch by Edit on each selection.
    /// </summary>
    Grid?               mGrid;
    readonly TreeView   mTree           = new PXTree() { Background=Brushes.Transparent, BorderThickness=new(0.0), Margin=Geo.Thk(0, 0, 24, 0) };
    PXSearchBox         mMtlSearchBox = new PXSearchBox() { Width=150, BorderThickness=Geo.Thk(1), Margin=Geo.Thk(20, 0, 28, 0), Height=23 }.Set(HorizontalAlignment.Right);
    //==========================================================================
    // Constructor
    //==========================================================================
    public MaterialEditorDlg()
    {
        Init(((Str)331).XL(), EFlag.NoVScroll|EFlag.HasWidth, Vault.GetPermissions(EFactoryData.Materials));
        Style style = new() { TargetType=typeof(ComboBox) };
        style.Setters.Add(new Setter(MarginProperty, Geo.Thk(2)));
        style.Setters.Add(new Setter(WidthProperty, 140.0));
        style.Setters.Add(new Setter(PaddingProperty, Geo.Thk(2)));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left));
        // Keyed by type, this style applies to every ComboBox inside the dialog that sets no style
        // of its own, including the bend material combo that Edit creates.
        Resources[typeof(ComboBox)] = style;
        //----------------------------------------------------------------------
        DockPanel pnl = new();
        Panel.Add(pnl, Dock.Left);
        DockPanel topPnl = new DockPanel().SetMargin(0, 0, 0, 2);
        pnl.Add(topPnl, Dock.Top);
        topPnl.Add(UI.MakeLabel((Str)316).SetMargin(5, 0, 0, 0).SetWeight(FontWeights.SemiBold));
        mMtlSearchBox.TextBox.Prompt = (Str)192;
        mMtlSearchBox.Background = FBrush.CtrlBgrd;
        topPnl.Add(mMtlSearchBox, Dock.Right);
        pnl.Add(mTree, Dock.Top);
        Grid grid = mGrid = new Grid().AddColumn().AddColumn();
        Panel.Add(grid, Dock.Left);
        StackPanel btnPnl = new StackPanel().SetMargin(15, 0, 10, 0);
        Panel.Add(btnPnl, Dock.Left);
        btnPnl.Add(UI.MakeLabel((Str)336).SetWeight(FontWeights.SemiBold));
        // The export and import links run through RelayCommand. A call with exec false does no
        // work and only returns availability: export always returns true, and import returns the
        // Materials permission check.
        btnPnl.Add(new TextBlock(new PXLink(((Str)337).XL()) { Command = new RelayCommand(DoExport) }).SetFont(EFont.Small));
        btnPnl.Add(new TextBlock(new PXLink(((Str)338).XL()) { Command = new RelayCommand(DoImport) }).SetFont(EFont.Small));
        //----------------------------------------------------------------------
        mTree.DataContext   = mRoot = new();
        if ( mRoot.Children.Count>0 )
        {
            mRoot.Children[0].IsSelected    = true;
        }
        MaxHeight               = 600;
        //----------------------------------------------------------------------
        mTree.SelectedItemChanged += delegate { Edit(mTree.SelectedItem as MtlNode); };
        // The search box text is bound to the root's SearchText, so typing triggers the delayed
        // tree filtering in MtlNode.Refresh.
        mMtlSearchBox.TextBox.DataBind(TextBox.TextProperty, nameof(mRoot.SearchText), mRoot);
        Loaded += delegate { mTree.Focus(); };
    }
    bool DoExport(bool exec)
    {
        if ( !exec )    return true;
        // The user chooses which of the three data sets to export. The same choice is part of the
        // file dialog key, so each set has its own dialog entry.
        EGTag tag       = UI.PickOne(EGTag.BendMaterials, EGTag.MaterialAliases, EGTag.RawMaterialAliases);
        if ( tag==EGTag.None )
            return false;
        FileDialog file = new(FileDialog.Mode.Save, $"PX.MaterialEditorDlg.DoExportImport.{tag}") {
            Filters         = ["CSV Files|*.csv"]
        };
        if ( !file.Run(this) )   return false;
        List<object[]>  lines   = [];
        switch ( tag )
        {
            // One row per material: its name, then its bend material. The bend material cell is
            // empty when none is set.
            case EGTag.BendMaterials:
                mRoot.Children.OfType<MtlNode>().ForEach(x=>lines.Add([x.Material.Name.TrimDQ(), x.BendMaterial?.TrimDQ()]));
                break;
            // Each alias becomes one row written as "alias,name". A material without aliases gets
            // a single "name,name" row, so it still appears in the file.
            case EGTag.MaterialAliases:
                mRoot.Children.OfType<MtlNode>().ForEach(x => {
                    if ( x.Material.AltNames!=null )
                    {
                        x.Material.AltNames.ForEach(y=>lines.Add([y.TrimDQ(), x.Material.Name.TrimDQ()]));
                        return;
                    }
                    lines.Add([x.Material.Name.TrimDQ(), x.Material.Name.TrimDQ()]);
                });
                break;
            case EGTag.RawMaterialAliases:
                // Raw materials of all materials are flattened and then written in the same
                // alias-first layout as material aliases.
                mRoot.Children.OfType<MtlNode>().SelectMany(x=>x.Material.RawMaterials).ForEach(x => {
                    if ( x.AltNames!=null )
                    {
                        x.AltNames.ForEach(y=>lines.Add([y.TrimDQ(), x.Name.TrimDQ()]));
                        return;
                    }
                    lines.Add([x.Name.TrimDQ(), x.Name.TrimDQ()]);
                });
                break;
        }
        if ( !lines.IsBlank() )
        {
            // Cells are joined with a plain comma after TrimDQ, with no quoting added. A cell that
            // contains a comma would therefore split into more columns when read back.
            File.WriteAllLines(file.FileName, lines.Select(x=>string.Join(",",x)));
            BA.Out(EOut.Flash, ((Str)335).XL(file.FileName));
            return true;
        }
        return false;
    }
    bool DoImport(bool exec)
    {
        // Importing changes data, so the link is enabled only when Vault allows writes to
        // Materials.
        if ( !exec )    return Vault.CheckPermissions(EFactoryData.Materials, false);
        EGTag tag   = UI.PickOne(EGTag.BendMaterials, EGTag.MaterialAliases, EGTag.RawMaterialAliases);
        if ( tag==EGTag.None )
            return false;
        FileDialog file = new(FileDialog.Mode.Open, $"PX.MaterialEditorDlg.DoExportImport.{tag}") {
            Filters         = ["CSV Files|*.csv"]
        };
        if ( !file.Run(this) )   return false;
        string[]                    lines   = File.ReadAllLines(file.FileName);
        // Material and bend material rows look a material up by its Name, taken from the first
        // cell or the second cell depending on the set.
        Dictionary<string,MtlNode>  maps    = mRoot.Children.OfType<MtlNode>().ToDict(x=>x.Material.Name);
        // Raw material aliases need a different lookup: a case-insensitive map from each raw
        // material's Name to its node. It is built from the material nodes' children. When a key
        // repeats, the node visited last wins.
        if ( tag==EGTag.RawMaterialAliases )
        {
            maps    = new(StringComparer.OrdinalIgnoreCase);
            foreach ( MtlNode node in mRoot.Children.OfType<MtlNode>().SelectMany(x=>x.Children.OfType<MtlNode>()) )
            {
                if ( node.Children.Count>0 )
                {
                    foreach ( MtlNode x in node.Children )
                    {
                        maps[x.RM.Name]  = x;
                    }
                    continue;
                }
                maps[node.RM.Name]  = node;
            }
        }
        bool                        rv      = false;
        foreach ( string ln in lines )
        {
            string[]    cells   = ln.SplitCSV();
            // Lines with fewer than two cells are skipped. Cells after the second are ignored.
            if ( cells.Length<2 )   continue;
            string  cell0       = cells[0] = cells[0].TrimDQ();
            string  cell1       = cells[1] = cells[1].TrimDQ();
            switch ( tag )
            {
                // "name,bend" sets the bend material directly. The value is not checked against
                // the BendMaterials list that the combo offers.
                case EGTag.BendMaterials:
                    if ( !maps.TryGetValue(cell0, out MtlNode? node) )  continue;
                    node.BendMaterial   = cell1;
                    rv                  = true;
                    break;
                case EGTag.MaterialAliases:
                case EGTag.RawMaterialAliases:
                    // Alias rows have the form "alias,owner", so the owner in the second cell
                    // picks the node. For example, "SS304,Steel" with Steel's aliases "A1" makes
                    // them "A1\nSS304".
                    if ( !maps.TryGetValue(cell1, out node) )                       continue;
                    // An alias already present, with exact case, is not added again. An alias
                    // equal to the material's own Name or FName, ignoring case, is skipped as
                    // well.
                    if ( node.Aliases.Split('\n', '\r').Contains(cell0) )           continue;
                    string? item = cell0;
                    if ( item.EqualsIC(node.Material.Name) || item.EqualsIC(node.Material.FName) )
                                                                                    continue;
                    // For raw materials, the raw material's own Name and FName are rejected in the
                    // same way.
                    if ( tag==EGTag.RawMaterialAliases &&
                         (item.EqualsIC(node.RM.Name) || item.EqualsIC(node.RM.FName)) )
                                                                                    continue;
                    if ( !node.Aliases.IsBlank() )  item   = '\n' + item;
                    // The assignment goes through the Aliases setter. That setter can still refuse
                    // the whole new text when an alias belongs to another node. rv is set to true
                    // either way.
                    node.Aliases                    += item;
                    rv                              = true;
                    break;
            }
        }
        return rv;
    }
    //==========================================================================
    // Methods
    //==========================================================================
    void Edit(MtlNode? node)
    {
        // The grid is cleared before the switch. Selecting the root, or any node kind other than
        // Material or RawMaterial, therefore leaves it empty.
        if ( node == null )  return;
        mGrid?.Children.Clear();
        mGrid?.RowDefinitions.Clear();
        switch ( node.Kind )
        {
            case MtlNode.EKind.Material:
                AddRow(mGrid!, ((Str)127).XL(), UI.MakeTextBlock(node.Material.Name).SetWeight(FontWeights.SemiBold));
                // Both bindings have no explicit source, so they resolve against the grid's
                // DataContext, which is set to the node at the end of this method.
                AddRow(mGrid!, ((Str)333).XL(), new ComboBox().DataBind(Selector.SelectedItemProperty, nameof(node.BendMaterial)).DataBind(ItemsControl.ItemsSourceProperty, nameof(node.BendMaterials)));
                break;
            case MtlNode.EKind.RawMaterial:
                AddRow(mGrid!, ((Str)46).XL(), UI.MakeTextBlock(node.Material.Name).SetWeight(FontWeights.SemiBold));
                AddRow(mGrid!, ((Str)49).XL(), UI.MakeTextBlock(node.Thickness.ToSWithUnit()).SetWeight(FontWeights.SemiBold));
                AddRow(mGrid!, ((Str)127).XL(), UI.MakeTextBlock(node.RM.Name).SetWeight(FontWeights.SemiBold));
                break;
            default:
                return;
        }
        // The aliases box takes one alias per line. The binding updates on every keystroke, so the
        // Aliases setter re-checks for conflicts as the user types.
        var aliases = new TextBox {
                    MinHeight = 60,
                    MinWidth = 140,
                    MaxHeight = 400,
                    AcceptsReturn = true,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Visible
                }.DataBind(TextBox.TextProperty, nameof(node.Aliases), UpdateSourceTrigger.PropertyChanged);
        AddRow(mGrid!, ((Str)334).XL(), aliases);
        mGrid!.DataContext   = node;
    }
    /// <summary>
    /// Adds one grid row: a right-aligned label in column 0, the control in column 1, and an
    /// optional hint in column 2. A hint that is not a FrameworkElement is shown as text.
    /// </summary>
    void AddRow(Grid grid, string label, FrameworkElement ui, object? hint=null)
    {
        int     rowNum  = grid.AddRow();
        ui.SetMargin(0, 0, 0, 4).Set(HorizontalAlignment.Left);
        grid.Add(UI.MakeTextBlock(label).Set(HorizontalAlignment.Right).SetMargin(6, 0, 6, 4), rowNum);
        grid.Add(ui, rowNum, 1);
        if ( hint != null )
        {
            if ( hint is not FrameworkElement element )
                element = UI.MakeTextBlock($"{hint}").Set(VerticalAlignment.Center).SetMargin(4, 2);
            grid.Add(element, rowNum, 2);
        }
    }
    bool ApplyChanges()
    {
        return mRoot.ApplyChanges();
    }
    /// <summary>
    /// Changes are applied only when the dialog was not cancelled. Material.SaveAll and ResetCache
    /// run only when at least one node reported a real change.
    /// </summary>
    public new static bool Run()
    {
        var dlg = new MaterialEditorDlg();
        PX.RunDialog(dlg);
        if ( dlg.Cancelled )    return false;
        if ( dlg.ApplyChanges() )
        {
            Material.SaveAll();
            Material.ResetCache();
        }
        return false;
    }
    //==========================================================================
    // Overrides
    //==========================================================================
    protected override bool KeyWatch(Key key)
    {
        switch ( key )
        {
            // Ctrl+F moves keyboard focus to the search box. Any other key is passed to the base
            // window.
            case Key.F:
                if ( !UI.CtrlPressed )    break;
                mMtlSearchBox.TextBox.Focus();
                Keyboard.Focus(mMtlSearchBox.TextBox);
                return true;
        }
        return base.KeyWatch(key);
    }
    //==========================================================================
    // Node
    //==========================================================================
    class MtlNode : PXTree.Node
    {
        /// <summary>
        /// Cached alias text, built on first read from the underlying object and replaced on each
        /// accepted edit.
        /// </summary>
        string?                             mAliases;
        /// <summary>
        /// Current alias list. It stays null until the aliases are read or set, and ApplyChanges
        /// writes aliases only when it is non-null.
        /// </summary>
        IList<string>?                      mAltNames;
        string?                             mBendMaterial;
        /// <summary>
        /// One alias-to-node dictionary shared by every node the root creates. The Aliases setter
        /// uses it to refuse an alias that another node already owns.
        /// </summary>
        Dictionary<string,MtlNode>?         AllNames;
        bool                                mDirty;
        public enum EKind { None, Material, Thickness, RawMaterial };
        public EKind                        Kind;
        Material?                           mMaterial;
        public RawMaterial?                 RM;
        string                              mSearchText = "";
        /// <summary>
        /// Flat list of every node in load order. It is set on the root and on raw material nodes,
        /// and Refresh walks it on the root.
        /// </summary>
        List<MtlNode>?                      AllNodes;
        /// <summary>
        /// Position in load order, starting at 1. The root keeps 0, which makes it ignore IsVisible
        /// changes and lets only it load children.
        /// </summary>
        int                                 mSortId;
        bool                                mVisible    = true;
        //======================================================================
        // Constructor
        //======================================================================
        public MtlNode() : base(null, ((Str)4).XL(), false)
        {
            LoadChildren();
            IsExpanded  = true;
        }
        MtlNode(EKind kind, string label, MtlNode? parent) : base(parent, label, false)
        {
            Kind    = kind;
        }
        //======================================================================
        // Properties
        //======================================================================
        static readonly char[] SplitChars = ['\n', '\r'];
        public string Aliases
        {
            get => GetAliases();
            set {
                // The new text is split into distinct non-empty lines. If any line is owned by a
                // different node in AllNames, the change is refused with a message. In that case
                // nothing is stored, but Changed still runs in the finally block.
                if ( value==GetAliases() )  return;
                try
                {
                    string[]    arr = value.Split(SplitChars, StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
                    foreach ( string x in arr )
                    {
                        if ( AllNames==null ||
                             !AllNames.TryGetValue(x, out var node) ||
                             node==this )    continue;
                        BA.Out(EOut.Wrong, ((Str)319).XL(x, node.Tip));
                        return;
                    }
                    if ( mAltNames!=null )
                    {
                        // The old aliases are released from the shared map before the new ones are
                        // claimed. Without that, stale entries would block other nodes.
                        mAltNames.ForEach(x => AllNames.Remove(x));
                    }
                    mAltNames   = arr;
                    mAltNames.ForEach(x => AllNames[x] = this);
                    mAliases    = value;
                    IsDirty     = true;
                }
                finally
                {
                    Changed();
                }
            }
        }
        /// <summary>
        /// On first read the aliases come from the RawMaterial for raw material nodes and from the
        /// Material otherwise. They are cached as newline-joined text, and no aliases gives "".
        /// </summary>
        string GetAliases()
        {
            if ( mAliases!=null )   return mAliases;
            if ( Kind==MtlNode.EKind.Thickness )    return mAliases = "";
            mAltNames    = Kind==MtlNode.EKind.RawMaterial ? RM.AltNames : mMaterial!.AltNames;
            return mAliases = mAltNames==null ? "" : string.Join("\n", mAltNames);
        }
        public string? BendMaterial
        {
            get => mBendMaterial;
            set {
                if ( value!=mBendMaterial )
                {
                    mBendMaterial   = value;
                    Changed();
                    IsDirty         = true;
                }
            }
        }
        public List<string>? BendMaterials { get; set; }
        /// <summary>
        /// A node counts as dirty when it or any node in its Children is dirty, checked
        /// recursively.
        /// </summary>
        public bool IsDirty
        {
            get => mDirty || Children.OfType<MtlNode>().Any(x=>x.IsDirty);
            set => mDirty   = value;
        }
        public Material? Material
        {
            get => mMaterial;
            // Besides storing the material, a non-null value seeds the editable bend material from
            // it. A null value leaves the bend material unchanged.
            set {
                mMaterial   = value;
                if ( value != null )
                {
                    mBendMaterial   = mMaterial.BendMaterial;
                }
            }
        }
        public float Thickness => RM?.Thickness ?? 0.0f;
        public string SearchText
        {
            get => mSearchText;
            set {
                if ( value == mSearchText )     return;
                mSearchText = value;
                // The filter is not applied directly. Refresh is scheduled through Act.Delay
                // instead.
                Act.Delay(Refresh, 500, int.MaxValue, true);
            }
        }
        public bool IsVisible
        {
            get => mVisible;
            set {
                // Hiding removes the node from its parent's Children. Showing inserts it before
                // the first sibling with a higher mSortId, which restores load order. For example,
                // with visible siblings 3 and 7, node 5 goes back at index 1.
                if ( mSortId == 0 || value == mVisible )    return;
                mVisible    = value;
                var parent  = (MtlNode)Parent;
                if ( value )
                {
                    int count   = parent.Children.Count;
                    for ( int i=0; i<count; ++i )
                    {
                        var node    = (MtlNode)parent.Children[i];
                        if ( mSortId < node.mSortId )
                        {
                            count   = i;
                            break;
                        }
                    }
                    parent.Children.Insert(count, this);
                    // Showing a child also shows its parent. Hiding the last visible child hides
                    // the parent. Both stop at the root, whose mSortId is 0.
                    parent.IsVisible    = true;
                    return;
                }
                Parent.Children.Remove(this);
                if ( Parent.Children.Count == 0 )
                    parent.IsVisible    = false;
            }
        }
        //======================================================================
        // Methods
        //======================================================================
        public bool ApplyChanges()
        {
            // Writes the edited bend material and aliases back to the Material or RawMaterial and
            // then recurses into Children. The |= operator evaluates every child, so one change
            // does not stop the remaining children from being applied.
            if ( !IsDirty )    return false;
            bool    iChanged    = false;
            if ( Kind == EKind.Material )
            {
                if ( BendMaterial != Material.BendMaterial )
                {
                    Material.BendMaterial = BendMaterial;
                    iChanged = true;
                }
                // Aliases are compared in order with SequenceEqual. Only a real difference, or
                // aliases that were missing, causes a write.
                if ( mAltNames!=null && Material.AltNames?.SequenceEqual(mAltNames)!=true )
                {
                    Material.AltNames = mAltNames.ToArray();
                    iChanged = true;
                }
            }
            else if ( Kind == EKind.RawMaterial && mAltNames!=null && RM.AltNames?.SequenceEqual(mAltNames)!=true )
            {
                RM.AltNames = mAltNames.ToArray();
                iChanged = true;
            }
            if ( Children.Count>0 )
            {
                Children.OfType<MtlNode>().ForEach(x => iChanged |= x.ApplyChanges());
            }
            return iChanged;
        }
        /// <summary>
        /// The count shown in the label is the number of children currently in Children, so after
        /// filtering it counts only visible children.
        /// </summary>
        public override string Label    { get {
            if ( !Children.IsBlank() )
                return $"{mLabel}  `{Children.Count}`";
            return mLabel;
            }
        }
        protected override void LoadChildren()
        {
            // Only the root, with mSortId 0, builds the tree. Child nodes already have positive
            // ids and load nothing.
            if ( mSortId > 0 )
                return;
            // Materials without raw materials are left out. Materials are sorted by FName, and
            // their raw materials by thickness and then FName.
            var     mtls        = Material.All.Where(x=>!x.RawMaterials.IsBlank()).OrderBy(x=>x.FName);
            var     bendMtls    = FX.BendMaterials.ToList();
            var     maps        = new Dictionary<string,MtlNode>();
            var     nodes       = AllNodes = [];
            // Ids are handed out in preorder: material 1, its raw materials 2 and 3, then the next
            // material 4. IsVisible relies on this order when it reinserts a node.
            int     id          = 0;
            foreach ( var mtl in mtls )
            {
                var node    = new MtlNode(EKind.Material, mtl.FName, this) {
                    Material        = mtl, 
                    AllNames        = maps,
                    BendMaterials   = bendMtls,
                    Tip             = mtl.Name,
                    mSortId         = ++id
                };
                // Existing aliases are registered in the shared map. When two objects share an
                // alias, the one loaded later owns it.
                mtl.AltNames?.ForEach(x => maps[x] = node);
                nodes.Add(node);
                foreach ( var rm in mtl.RawMaterials.OrderBy(x=>x.Thickness).ThenBy(x=>x.FName) )
                {
                    var thk = new MtlNode(EKind.RawMaterial, rm.Thickness.ToSThk() + $"  `{rm.FName}`", node) {
                        Material    = mtl,
                        RM          = rm,
                        AllNames    = maps,
                        Tip         = rm.Name,
                        mSortId     = ++id,
                        AllNodes    = nodes
                    };
                    thk.RM.AltNames?.ForEach(x => maps[x] = thk);
                    nodes.Add(thk);
                }
            }
        }
        void Refresh()
        {
            // A blank term shows everything. Otherwise every node is hidden first, and then each
            // node without visible children is shown if its label contains the term, ignoring
            // case. Once hidden, material nodes have no children, so they are matched on their own
            // label too. A matching raw material brings its parent material back.
            string  term    = SearchText.Trim();
            var     sel     = AllNodes.FirstOrDefault(x=>x.IsSelected);
            if ( term.IsBlank() )
            {
                AllNodes.ForEach(x=>x.IsVisible = true);
            }
            else
            {
                AllNodes.ForEach(x=>x.IsVisible = false);
                AllNodes.Where(x=>x.Children.IsBlank()).ForEach(x => x.IsVisible = x.Label.ContainsIC(term));
            }
            // Top-level labels are refreshed because their child counts have changed.
            Children.ForEach(x=>((MtlNode)x).Changed(nameof(Label)));
            // The previous selection is kept when it survived the filter. Otherwise the first
            // visible material is selected and expanded, which keeps the editor grid showing
            // something.
            if ( sel != null && sel.IsVisible )
            {
                sel.IsSelected  = sel.IsExpanded    = true;
                return;
            }
            if ( Children.Any(x=>((MtlNode)x).IsVisible) )
            {
                var first   = Children.Where(x=>((MtlNode)x).IsVisible).FirstOrDefault();
                if ( first != null )
                    first.IsExpanded    = first.IsSelected  = true;
            }
        }
    }
}
