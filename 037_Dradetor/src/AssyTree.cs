/*
 * Builds a WPF panel with a search box, a sort toggle and an assembly tree above a splitter, and
 * below it a list of the components of the selected assembly. Search edits and sort clicks
 * schedule a delayed Refresh. Refresh rebuilds AssyItems from a query, makes it the tree root,
 * restores the previous selection by ID and reloads the owner's parts. Tree selection changes are
 * debounced into ApplySelection. When the assembly differs, it pushes the new assembly to the
 * owner and the component list. Otherwise it maps the hub selection onto matching items in that
 * assembly. The flags mRefreshing and mApplyingSelection drop refresh requests while either step
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dradetor.Controls;

namespace Dradetor
{
    /// <summary>
    /// Provides a UI component that displays assemblies in a tree structure. This class
    /// binds to the underlying view model using WPF bindings.
    /// </summary>
    [PStatic]
    class AssyTree : Border, IVList, IVElement
    {
        #region Fields //+=============================================================================

        string             mSearchtext;
        AssyVM             mSelected;
        /// <summary>
        /// Set for the whole of DoRefresh, so Refresh calls raised from inside it are ignored.
        /// </summary>
        bool               mRefreshing;
        ListBox            mComp;
        Label              mCompCnt;
        LibraryPage        mOwner;
        /// <summary>
        /// Set while DoApplySelection reloads parts and components, so refresh requests caused by
        /// that work are dropped.
        /// </summary>
        bool               mApplyingSelection;
        PXTree             mTree;
        PXSearchBox        mSearchBox;
        AssyItems          mAssys;
        [PStatic]
        static int         snSortDir   = 0;
        static readonly string[] SortImgs = new string[] { "sortnone", "sortup", "sortdown" };

        #endregion

        #region Constructors //=======================================================================

        public AssyTree(LibraryPage owner)
        {
            mOwner = owner;
            mTree  = new PXTree().Set(HorizontalAlignment.Stretch);
            // Both the root collection type and the assembly view-model type are registered so the
            // tree can show either as a node.
            mTree.RegisterNode<AssyItems>();
            mTree.RegisterNode<AssyVM>();

            var searchbox = new Border { BorderBrush = FBrush.CtrlBorder }
                                .SetBorder(2, 1, 1, 1)
                                .SetMargin(1, 2, 1, 2)
                                .SetPadding(1);
            var searchui = new DockPanel();
            searchbox.Child = searchui;

            mSearchBox = new PXSearchBox 
                            { 
                                Background  = FBrush.CtrlBgrd, 
                                BorderThickness = Geo.Thk(0, 0, 1, 0)
                            }
                                .SetMinWidth(200);

            mSearchBox.TextBox.PromptText = XLator.XL(195);
            searchui.Add(mSearchBox, Dock.Left);

            var sortme = new Image() {
                                    Width       = 24,
                                    Height      = 16,
                                    Source      = (ImageSource)UI.GetUIIcon(SortImgs[snSortDir], 16)};
            var sortbutton = new Label()
                                     { 
                                         Content         = sortme, 
                                         BorderThickness = new Thickness(0), 
                                         Background      = Brushes.Transparent
                                     }
                                    .SetPadding(0)
                                    .Set(VerticalAlignment.Center)
                                    .Set(HorizontalAlignment.Right);
            sortbutton.ToolTip = XLator.XL(196);
            sortbutton.MouseLeftButtonDown += (_,_) => {
                                         // Cycles 0→1→2→0. From 2, the increment gives 3, and 3 %
                                         // 3 is 0.
                                         snSortDir = ++snSortDir % SortImgs.Length;
                                         sortme.Source = (ImageSource)UI.GetUIIcon(SortImgs[snSortDir], 16);
                                          Act.Delay(Refresh, 250);
                                     };
            searchui.Add(sortbutton, Dock.Right);

            var layout = new DockPanel();
            layout.Add(searchbox, Dock.Top);
            layout.Add(mTree, Dock.Top);

            // The search box and tree sit in the upper part with a 0.6 ratio, and the component
            // list sits in the lower part. MakeComponentList runs here and assigns mComp and
            // mCompCnt before the first Refresh.
            Child =  UI.MakeGridWithSplitter(layout, MakeComponentList(), tag:"AssemblyTree.Components", ratio:0.6);

            // If the panel is not yet visible, this only hooks IsVisibleChanged and the real
            // refresh waits until the panel is shown.
            Refresh();

            // The delay lets rapid selection changes settle before one ApplySelection runs.
            mTree.SelectedItemChanged   += (_,_) => Act.Delay(ApplySelection, 100); 
            mTree.SetItemEventHandler(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler(OnMouseRightButtonDown));
            // Detaches handlers from this control and from the selected assembly, since
            // SelectedAssembly's setter holds a subscription on it.
            Unloaded += (_,_) => { 
                                    IsVisibleChanged -= OnTreeVisibleChanged; 
                                    if (mSelected != null)
                                        mSelected.PropertyChanged -= OnSelectedItemChanged;
                                 };

            // Typing flows through the SearchText setter, which ignores repeats and schedules the
            // refresh.
            mSearchBox.TextBox.DataBind(TextBox.TextProperty, "SearchText", this);

            KeyNotify.Listen(KeyNotify.EClient.AssyTree, KeyWatch);
            Unloaded += (a,e) => KeyNotify.StopListening(KeyWatch);

            FrameworkElement MakeComponentList()
            {
                var grid = new DockPanel();

                mCompCnt = new Label 
                {
                    Content = Markdown.Render(XLator.XL(257))
                };
                grid.Add(mCompCnt, Dock.Top);

                var comp        = mComp = ItemTemplates.MakeList<Component>();
                
                comp.SetItemEventHandler(UIElement.MouseRightButtonUpEvent, 
                            new MouseButtonEventHandler(OnComponentClick));
                ScrollViewer.SetHorizontalScrollBarVisibility(comp, ScrollBarVisibility.Disabled);
                ScrollViewer.SetVerticalScrollBarVisibility(comp, ScrollBarVisibility.Visible);
                grid.Add(comp, Dock.Top);
                return grid;
            }
        }

        #endregion

        #region Properties //=========================================================================

        /// <summary>
        /// Returns true when the key is handled. F2 moves both logical and keyboard focus into the
        /// search box. Escape clears the box only when it holds text and has keyboard focus.
        /// </summary>
        protected bool KeyWatch(Key key)
        {
            //press escape in search box to clear it
            if (key == Key.F2)
            { 
                mSearchBox.TextBox.Focus();
                Keyboard.Focus(mSearchBox.TextBox);
                return true;
            }
            if (key == Key.Escape && mSearchBox.Text.Length > 0 
                    && Keyboard.FocusedElement == mSearchBox.TextBox)
            {
                mSearchBox.Text = "";
                return true;
            }
            return false;
        }

        public string SearchText
        {
            get => mSearchtext;
            // An unchanged value returns early, so no refresh is scheduled for it.
            set { if (value == mSearchtext) return; mSearchtext = value; Act.Delay(Refresh, 250); }
        }

        public AssyVM SelectedAssembly
        {
            get => mSelected;
            // Moves the PropertyChanged subscription from the old assembly to the new one and
            // marks the new one selected. Setting null just drops the subscription.
            set 
            { 
                if (value == mSelected) return; 
                if (mSelected != null)
                    mSelected.PropertyChanged -= OnSelectedItemChanged;
                mSelected = value; 
                if (mSelected != null)
                {
                    mSelected.IsSelected = true;
                    mSelected.PropertyChanged += OnSelectedItemChanged;
                }
            }
        }

        void OnSelectedItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of the assembly's Item reloads the owner's parts; other property
            // changes are ignored.
            if (e.PropertyName != "Item")
                return;
            mOwner.ReloadParts();
        }

        #endregion

        #region Methods //=============================================================================

        public IVModel Selection => mSelected;

        void OnComponentClick(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking the component list publishes its selected item to the hub.
            if (e.ChangedButton == MouseButton.Right && mComp.SelectedItem != null)
                Hub.Selection = mComp.SelectedItem;
        }

        /// <summary>
        /// Returns false on an empty collection. With no current selection the start index is 0.
        /// With a selection and a nonzero at, it starts from the selected assembly's index. With at
        /// 0, it stays 0. Wrap then keeps the index inside Count, and the result is applied at once
        /// rather than through the debounced handler.
        /// </summary>
        public bool GoTo(int at)
        {
            if (mAssys.Count <= 0)
                return false;
            int i   = at;
            if (SelectedAssembly == null)
                i = 0;
            else if (at != 0)
                i   = mAssys.IndexOf(SelectedAssembly);
            i   = IntExtensions.Wrap(i, mAssys.Count, at);
            mAssys[i].IsSelected = true;
            DoApplySelection();
            return true;
        }

        public void Select(IVModel vm, ESelect flags = ESelect.Nil)
        {
            // An assembly is selected in the tree as GoTo selects it.
            if (vm is not AssyVM assy)
                return;
            // The selection is applied immediately instead of waiting for the debounced tree
            // handler.
            assy.IsSelected = true;
            DoApplySelection();
        }

        #endregion

        #region Methods //=============================================================================

        public void HighlightParents(IEnumerable<PartVM> parts)
        {
            // No parts clears highlighting. mAssys is null-checked because it stays null until the
            // first DoRefresh.
            if (parts.IsBlank())
            {
                mAssys?.Highlight(null);
                return; 
            }
            // Collects the distinct assemblies whose BOM rows reference any of the given parts, so
            // those parents get highlighted.
            var ids = DB.QueryCol<Id>("SELECT DISTINCT ParentID FROM BOMItems WHERE ItemID IN ({0})",
                                        parts.Select(x=>x.ID));
            mAssys?.Highlight(ids);
        }

        public void Refresh()
        {
            // While hidden, the refresh is deferred to the next time the panel becomes visible.
            // Removing the handler before adding it keeps a single subscription however often this
            // is called.
            if (!IsVisible)
            {
                IsVisibleChanged -= OnTreeVisibleChanged;
                IsVisibleChanged += OnTreeVisibleChanged;
                return;
            }

            if (mApplyingSelection)
                return;

            if (mRefreshing)
                return;

            // The 100 ms delay coalesces bursts of refresh requests into one DoRefresh.
            Act.Delay(DoRefresh, 100);
        }

        void DoRefresh()
        {
            mRefreshing = true;
            JobStatus.Reset((Id)0);
            try
            {
                var query = new QueryBuilder<Assy>();
                if (!SearchText.IsBlank())
                    query.AppendWhere("(Title LIKE {0} OR Comments LIKE {0})", "%" + SearchText + "%");
                if (snSortDir > 0)
                    query.SetOrderBy("Assys.Title", snSortDir > 1);

                // A fresh collection replaces the previous one on every refresh, and the old view
                // models are no longer used by the tree.
                mAssys = new AssyItems(query);
                mAssys.Watch(this);
                // The new collection holds new view-model objects, so the previous selection is
                // found again by ID. It becomes null if nothing was selected or the assembly no
                // longer matches the query.
                SelectedAssembly = mAssys.ToList().FirstOrDefault(x => x.ID == SelectedAssembly?.ID);

                // With no assembly selected, the component list is rebuilt unfiltered. If the hub
                // shows another assembly while the glob host is open, the glob is refreshed and
                // shown pinned.
                if (SelectedAssembly == null)
                    RefreshComponents();
                else if (Hub.Selection is AssyVM avm && avm != mSelected && GlobHost.IsOpen)
                {
                    GlobHost.ShowPinned = true;
                    Glob.Refresh();
                }

                if (SelectedAssembly == null || !GlobHost.IsOpen)
                    mOwner.ReloadParts();

                mTree.SetRoot(mAssys);
                if (mAssys.Count == 0)
                    RefreshComponents();
                mAssys?.Highlight(null);

                // A non-empty search with results selects the first match.
                if (!SearchText.IsBlank() && mAssys.Fetched.Any())
                    GoTo(0);

                Act.Delay(BringSelectedItemIntoView, 100);
                if (mAssys.Count == 0)
                    mOwner.ReloadParts();
            }
            finally
            {
                // The flag is reset even if the query or UI update throws, so later refreshes are
                // not blocked.
                mRefreshing = false;
            }
        }

        void BringSelectedItemIntoView()
        {
            TreeItemBehavior.BringItemIntoView(mTree, null);
        }

        void OnTreeVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                Refresh();
        }

        void ApplySelection()
        {
            // With nothing selected in the tree, a part selected elsewhere selects its owning
            // assembly. That selection fires this handler again through the tree's selection
            // event.
            if (mTree.SelectedItem == null)
            {
                if (Hub.Selection is PartVM pvm && pvm.List is AssyVM avm)
                    avm.IsSelected = true;
                return; 
            }
            var before = (mTree.SelectedItem as AssyVM)?.ID;
            var after  = SelectedAssembly?.ID;
            // The tree still shows the stored assembly, so the selection is re-aimed inside it
            // instead of changing assemblies.
            if (before == after)
            { 
                if (GlobHost.IsOpen && Hub.Selection is not AssyVM && SelectedAssembly != null)
                {
                    mOwner.ReloadParts();

                    List<ItemVM> toVMs = new();
                    List<ItemVM> localItems = new();

                    // Gathers the requested items from the hub. In a mixed list, toolings take
                    // precedence over parts.
                    if (Hub.Selection is ToolingVM tvm)
                        toVMs.Add(tvm);
                    else if (Hub.Selection is PartVM pvm)
                        toVMs.Add(pvm);
                    else if (Hub.Selection is IList comps)
                    {
                        if (comps.OfType<ToolingVM>().Any())
                            toVMs.AddRange(comps.OfType<ToolingVM>());
                        else if (comps.OfType<PartVM>().Any())
                            toVMs.AddRange(comps.OfType<PartVM>());
                    }

                    // Candidates come from the selected assembly: its parts, or every tooling of
                    // those parts, depending on the kind requested.
                    if (toVMs.FirstOrDefault() is PartVM)
                        localItems = SelectedAssembly.Parts.OfType<ItemVM>().ToList();
                    else if (toVMs.FirstOrDefault() is ToolingVM)
                        localItems = SelectedAssembly.Parts.SelectMany(x => x.Toolings.OfType<ItemVM>()).ToList();

                    //actually select them 
                    var targets = localItems
                        .Where(x => x.IsSelected = toVMs.Any(y => y.ID == x.ID))
                        .ToList();
                    var vmTo = toVMs.FirstOrDefault();
                    var arg = targets.FirstOrDefault(x => x.Equals(vmTo));
                    //put requested item first
                    if (targets.Remove(vmTo) && !arg.IsNull())
                        targets.Insert(0, arg);

                    if (targets != null)
                    {
                        // Publishes the matched items and pins the glob host so it keeps showing
                        // them.
                        Hub.Selection = targets;
                        GlobHost.IsPinned = true;
                        GlobHost.ShowPinned = true;
                    }
                }
                return;
            }
            DoApplySelection();
        }

        void DoApplySelection()
        {
            // Clears parent highlighting first, because the highlights belong to the previous part
            // selection.
            mAssys.Highlight(null);
            var curr = mTree.SelectedItem as AssyVM;
            SelectedAssembly = curr;
            try
            {
                // While the flag is set, any Refresh requested by the parts reload or the
                // component rebuild returns at once.
                mApplyingSelection = true;
                mOwner.ReloadParts();
                RefreshComponents();
                if (GlobHost.IsOpen)
                    Hub.Selection = mSelected;
            }
            finally
            {
                mApplyingSelection = false;
            }
        }

        /// <summary>
        /// Rebuilds the component list and its label for the selected assembly. Returns early until
        /// MakeComponentList has created the list.
        /// </summary>
        void RefreshComponents()
        {
            if (mComp == null)
                return;
            var label = XLator.XL(257);
            try
            {
                var comps   = new QueryBuilder<Component>();
                BOMItem[] bom = null;
                if (SelectedAssembly != null)
                {
                    // Only BOM entries whose ProfileID is 1005 are treated as components. If there
                    // are none, the list is cleared and the label keeps only its base text.
                    bom   = SelectedAssembly.Item.BOM.Where(x => (int)x.ProfileID == 1005).ToArray();
                    if (!bom.IsBlank())
                    {
                        comps.AppendWhere("Components.ID IN ({0})", bom.Select(x=>x.ItemID));
                    }
                    else
                    {
                        mComp.ItemsSource = null;
                        return;
                    }

                }

                // The BOM is handed to the collection so fetched component view models get their
                // quantities.
                var compsvm = new Components(comps)
                                        { BOM = bom };
                mComp.ItemsSource   = compsvm;
                if (compsvm.Count > 0) 
                {
                    if (!bom.IsBlank())
                    {
                        // Shows the count of distinct components, then the summed BOM quantity.
                        // For example, three components with quantities 2, 1 and 4 give "3 (7)".
                        label += $"  `{compsvm.Count} ({bom.Sum(x => x.Qty)})`";
                    }
                    else
                    {
                        label += $"  `{compsvm.Count}`";
                    }
                }
            }
            finally
            {
                // Runs even after the early return, so the label never shows a stale count.
                mCompCnt.Content = Markdown.Render(label);
            }


        }

        void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)//uielement MRDE does not give focus
        {
            // Gives the clicked tree item focus and selection, marks the event handled, and
            // publishes its view model to the hub.
            if (sender is TreeViewItem ui && ui.DataContext is IVModel vm)
            {
                ui.Focus();
                vm.IsSelected = true;
                e.Handled = true;
                Hub.Selection = vm;
            }
        }
        #endregion
    }

    /// <summary>
    /// Represents a tile UI component for displaying a component in a canvas.
    /// </summary>
    class ComponentTile : Canvas
    {
        /// <summary>
        /// Shared tile size. Each tile draws 8 units smaller than this and has a margin of 1.
        /// </summary>
        public static double ItemWidth  = 45;  
        public static double ItemHeight = 60;

        ComponentVM mVM;
        Component   mItem;

        #region Constructors //=======================================================================

        public ComponentTile() : this(null) { } 
        /// <summary>
        /// comp may be null. The view model is then taken from DataContext when the tile is drawn.
        /// </summary>
        public ComponentTile(Component comp)
        {
            mItem   = comp;
            if (mItem != null)
                mVM     = new(mItem);
            Width    = ItemWidth - 8;
            Height   = ItemHeight - 8;
            Background = Brushes.Transparent;
            Loaded += OnItemLoaded;
            ClipToBounds = true;
            this.SetMargin(1);
        }

        /// <summary>
        /// Drawing waits until Loaded, so DataContext is available for tiles built without a
        /// component.
        /// </summary>
        async void OnItemLoaded(object sender, RoutedEventArgs e)
        {
            await Draw();
        }

        #endregion

        #region Methods //=============================================================================

        /// <summary>
        /// Clears and redraws the tile. It builds a tooltip from name, material, size and quantity,
        /// adds a quantity badge when Qty is positive, then loads the thumbnail.
        /// </summary>
        async Task Draw()
        {
            if (mVM == null)
                mVM = DataContext as ComponentVM;
            if (mVM == null)
                return;
            mItem = mVM.Item;
            Children.Clear();
            FrameworkElement thumb         = null;
            BitmapSource source     = null;
            string name = $"*{mItem.Name}*\n---";
            name += $"\n{XLator.XL(46)}|*{mItem.Material}*";
            name += $"\n{XLator.XL(258)}|*{XLator.XL(mItem.Size3D)}*";

            if (mVM.Qty > 0)
            {
                var count = Markdown.Render($"{mVM.Qty}");
                // The Z-index keeps the badge above the thumbnail, which is added later. The badge
                // sits at (25, 40) with the default 45×60 size.
                Panel.SetZIndex(count, 1);
                this.Add(count, ItemWidth - 20, ItemHeight - 20);
                name += $"\n{XLator.XL(50)}|*{mVM.Qty}*";
            }
            this.SetTooltip(name);

            byte[] x    = await DB.GetThumbnailAsync(mItem);

            // With no stored thumbnail, PartUtils.ResetThumbnail supplies the image bytes instead.
            if (x.IsBlank())
                x = PartUtils.ResetThumbnail(mItem);

            if (!x.IsBlank())
                source     = UI.LoadBitmapFromStream(new MemoryStream(x));
            if (source != null)
            {
                // The image is 2 units smaller than the tile and scaled uniformly, so it keeps its
                // aspect ratio.
                thumb      = new Image
                {
                    Width       = Width - 2,
                    Height      = Height -2,
                    Stretch     = Stretch.Uniform,
                    Source      = source
                };
            }
            if (thumb != null)
                this.Add(thumb, 0, 0);
        }

        #endregion
    }
}
