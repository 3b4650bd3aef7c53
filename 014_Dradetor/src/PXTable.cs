/*
 * Shows a PXTableData source as a WPF grid with a frozen header row and a frozen left column of
 * row labels, all kept in step with the scrolling body. BuildContent lays out groups and rows in
 * the left and core grids, which share row indices through mRowMap. PlaceUIElements then fills
 * mCells with one bordered cell per row and column. Clicking a cell starts one of three kinds of
 * editing: a TextBox, cycling through a list of choices, or an external picker. TryUpdateData and
 * PushData write the edited value back to the source and recolor cells by their status. Row
 * picking goes through each row's IsPicked field, and the corner check box works through
 * AllRowsState.
 */
using System ;
using System.Linq ;
using System.Collections ;
using System.Collections.Generic ;
using System.Data ;
using System.Windows ;
using System.Windows.Controls ;
using System.Windows.Documents ;
using System.Windows.Input ;
using System.Windows.Media ;

using Microsoft.Win32 ;

namespace Dradetor;
public class PXTable : UserControl
{
    /// <summary>
    /// Keeps the source and registers this control as its Table. mAllRows is created before
    /// BuildContent because the corner cell binds to it. The change handler is attached afterwards,
    /// so the initial build does not raise it.
    /// </summary>
    public PXTable(PXTableData data)
    {
        (mCB = data).Table = this;

        // Focusable and tab-stop let the control get focus, so OnGotFocus can start editing the
        // first editable cell.
        Focusable = true ;
        IsTabStop = true ;

        // Freezing makes the brushes immutable, so the cells built later can share one instance.
        mTransBrush.Freeze();
        mROBrush.Freeze();

        mAllRows = new() ;
        BuildContent() ;

        // Runs only on a real change, because the IsPicked setter ignores equal values.
        // mAllRowsCheck stays null when rows can't be picked.
        mAllRows.PropertyChanged += (_,_) =>
        {
            PickAllRows(mAllRows.IsPicked);
            if (mAllRowsCheck != null)
                mAllRowsCheck.IsChecked = mAllRows.IsPicked ;
        } ;
    }
    // Avoid calling PickAllRows directly from outside:
    // AllRowsState (Mediator) is used to update UI accordingly
    public bool AllRowsPicked
    {
        get => mAllRows.IsPicked ;
        // Setting the same value does nothing; a different value reaches PickAllRows through the
        // PropertyChanged handler.
        set => mAllRows.IsPicked = value ;
    }
    // private/internal classes
    private class AllRowsState : Notifiable
    {
        /// <summary>
        /// Changed is raised only when the value differs, so the corner check box writing back the
        /// same state can't start a loop.
        /// </summary>
        public bool IsPicked
        {
            get => mIsPicked ;
            set
            {
                if (value == mIsPicked) return ;
                mIsPicked = value ;
                Changed(nameof(IsPicked));
            }
        }
        /// <summary>
        /// Text shown next to the corner check box, taken from XLator.XL for Str.All.
        /// </summary>
        public override string ToString() => XLator.XL(Str.All) ;
        private bool mIsPicked ;
    }

    //- ---------------- Cell Size and Placement

    internal void BuildContent()
    {
        // Clears the row maps before rebuilding so the method can run more than once. mCollapsed
        // is not cleared, so collapsed groups stay collapsed after a rebuild.
        mDock = new() ;
        mRowMap.Clear();
        mRows.Clear();
        mExpandMap.Clear();

        // Row height comes from measuring a bold blank cell, rounded to whole units; every row in
        // every grid uses it.
        Border c = MakeCell(" ", ESemantics.None, true) ;
        c.Measure(false);
        myRow = c.DesiredSize.Height.Round(0) ;

        // Column headers are queried with a null row; if any column has Status semantics, each row
        // grows by 2, for example from 20 to 22.
        if (Enumerable.Range(0, mCB.Cols).Any(x => mCB.GetSemantics(null, x) == ESemantics.Status))
            myRow += 2 ;

        // Left

        StackPanel leftCont = new() ;
        StackPanel leftHeadCont = new() { Orientation = Orientation.Horizontal };

        Border cell00 ;
        // The corner cell is a check box bound to mAllRows when rows can be picked, otherwise an
        // empty border. Either way it gets the header height so it lines up with the header row.
        if (mCB.CanPickRows)
        {
            cell00 = MakeCell(mAllRows,ESemantics.None,false,true,false,null,mCB.CanPickRows) ;
            // The as cast yields null if the child isn't a PXCheckBox, which is why the
            // constructor handler tests for null.
            mAllRowsCheck = cell00.Child as Controls.PXCheckBox ;
            cell00.BorderThickness = Geo.Thk(0, 0) ;
        }
        else
        {
            cell00 = new () ;
        }
        cell00.Height = myRow ;
        leftHeadCont.Add(cell00) ;

        // mLeft holds group header rows and row label cells. Rows are added to it in step with
        // mCore, so the same index means the same table row in both.
        mLeft = new() { VerticalAlignment = VerticalAlignment.Top } ;
        leftCont.Add(mLeft) ;

        // This border is left. So the left pane can be scrolled down by the amount less than a line
        leftCont.Add(new Border() { Height = myRow }) ;
        // The vertical bar is hidden here; the left pane follows the core's vertical offset.
        mLeftS = new () { Content = leftCont, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden } ;

        // block mouse wheel scrolling on the left pane
        mLeftS.PreviewMouseWheel += (s,e) => e.Handled = true ;
        // Scrolling in either the left pane or the core moves the other by the same vertical
        // offset.
        mLeftS.ScrollChanged += (s,e) => mCoreS.ScrollToVerticalOffset(mLeftS.VerticalOffset);

        // Top

        mTop = new() { Margin = Geo.Thk(0, 0, 5, 0) } ;
        // The header grid sits to the right of the corner cell in one horizontal panel, so mTopS
        // scrolls the corner and the headers together.
        leftHeadCont.Add(mTop) ;
        mTopS = new () { Content = leftHeadCont, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled } ;

        // The top viewer is docked first so it spans the full width, and the left viewer is docked
        // below it. The core, added last without a dock, fills the rest, because LastChildFill
        // defaults to true.
        mDock.Add(mTopS, Dock.Top) ;
        mDock.Add(mLeftS, Dock.Left) ;

        // Core

        mCore = new () { VerticalAlignment = VerticalAlignment.Top } ;
        mCoreS = new () { Content = mCore, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } ;
        // Only the core shows scroll bars, and it drives the horizontal offset of the header and
        // the vertical offset of the left pane.
        mCoreS.ScrollChanged += (s,e) =>
        {
            mLeftS.ScrollToVerticalOffset(mCoreS.VerticalOffset);
            mTopS.ScrollToHorizontalOffset(mCoreS.HorizontalOffset);
        } ;
        mDock.Children.Add(mCoreS);

        // Measure left
        mDock.Loaded += (s,e) =>
        {
            // Once laid out, the corner cell and the label column both take the wider of their two
            // widths. For example, a corner of 80 and labels of 120 both become 120, so header and
            // body columns line up.
            cell00.MinWidth = mLeft.MinWidth = Math.Max(cell00.ActualWidth, mLeft.ActualWidth) ;
        } ;

        int cols = mCB.Cols ;

        // Header
        mTop.AddRow(myRow) ;

        // The row count at the start of each group is the grid index of that group's header row,
        // if one is added.
        foreach (object g in mCB.Groups)
        {
            // Define group extra rows
            int r = mLeft.RowDefinitions.Count ;

            // Group header rows exist only with more than one group, so a single group gets no
            // header, no expand icon and no toggle.
            if (mCB.Groups.Count > 1)
            {
                mLeft.AddRow(myRow) ;
                Border bg = MakeCell(g, ESemantics.None, true, true, false) ;
                bg.BorderThickness = Geo.Thk(0, 1, 0, 0) ;
                bg.Background = FBrush.GroupBrush ;
                bg.Tag = g ;
                bg.MouseDown += OnToggleGroup ;

                StackPanel sp = new () { Orientation = Orientation.Horizontal } ;
                if (mCB.CanPickRows)
                {
                    // add CheckBox to select all the rows
                    var cb = UI.MakeCheckBox("",false,15,5) ;
                    // The group check box shows the group's IsPicked state and writes it back on
                    // change. It then ticks each row label check box whose second child's text
                    // equals the row's ToString(), so rows are matched by text.
                    cb.IsChecked = GetRowPicked(g) ;
                    cb.SetMargin(2, 2, 0, 0) ;
                    cb.Tag = g ;
                    cb.IsCheckedChanged += (_,_) =>
                    {
                        SetRowPicked(g, cb.IsChecked) ;
                        foreach (object o in mCB.Rows(g))
                            mLeft.Children.Cast<Border>()
                                 .Select(x => x.Child as Controls.PXCheckBox)
                                 .Where(x => !x.IsNull() && (x.Children[1] as TextBlock).Text == o.ToString())
                                 .Select(y => y.Parent as Border)
                                 .Where(x => !x.IsNull())
                                 .ForEach(y => (y.Child as Controls.PXCheckBox).IsChecked = cb.IsChecked==true);
                    } ;

                    sp.Add(cb) ;
                }

                // Adds an expand icon in front of the group label. The label is detached from its
                // border first, because a WPF element can have only one parent.
                var img = UI.GetUIIcon("expand-open", 16).ToImage().Set(VerticalAlignment.Center).SetMargin(2, 0, 2, 0) ;
                img.Width = img.Height = 14 ;
                img.Stretch = Stretch.Uniform ;

                var child = bg.Child ;
                bg.Child = null ;
                sp.Add(img).Add(child) ;
                bg.Child = sp ;

                mLeft.Add(bg, r, 0) ;
                // The icon is stored per group so SetGroupSize can swap its image on collapse.
                mExpandMap.Add(g,img) ;

                // Group area for the core
                mCore.AddRow(myRow) ;
                bg = MakeCell(" ", ESemantics.None) ;
                bg.Background = FBrush.GroupBrush ;
                bg.BorderThickness = Geo.Thk(0, 1, 0, 0) ;
                bg.Tag = g ;
                bg.MouseDown += OnToggleGroup ;
                mCore.Add(bg, r, 0) ;
                Grid.SetColumnSpan(bg, cols) ;
            }

            // Create rows
            r = mLeft.RowDefinitions.Count ;
            foreach (object row in mCB.Rows(g))
            {
                // ensure rows in core grid, same as left
                mCore.AddRow(myRow) ;

                mLeft.AddRow(myRow) ;
                // The unit legend for column 0 is shown as a gray suffix. When MakeCell gets a
                // suffix, it builds text and suffix and no check box, even if pickable is true.
                string suffix = UI.GetUnitLegend(mCB.GetSemantics(row, 0)) ;
                Border bg = MakeCell(row, ESemantics.None, false, true, false, suffix, mCB.CanPickRows) ;
                bg.BorderThickness = Geo.Thk(0, 1, 0, 0) ;

                bg.Tag = row ;

                mLeft.Add(bg, r ,0) ;
                // Row objects are dictionary keys, so Dictionary.Add throws if the same row
                // appears twice across groups.
                mRowMap.Add(row, r) ;
                mRows.Add(row) ;

                // Paint per status
                if (mCB.ShowErrorDesc)
                {
                    // With error descriptions shown, the label cell is colored from the status the
                    // source returns for column -1.
                    var (state,_) = mCB.GetStatus(row, -1) ;
                    if (state == St.Bad) bg.Background = FBrush.ErrorCell ;
                    else if (state == St.Warn) bg.Background = FBrush.WarnCell ;
                }

                r++ ;
            }
        }

        // The first row becomes the default editing target used by OnGotFocus.
        if (mRows.Count>0)
            mERow = mRows[0] ;

        // Runs after the row loop because it sizes mCells from mLeft's row count and places cells
        // through mRowMap.
        PlaceUIElements() ;

        // Applies the collapsed state in mCollapsed to each group's rows and icon.
        foreach (object g in mCB.Groups)
        {
            SetGroupSize(g) ;
        }

        Content = mDock ;

        // After a rebuild, a set all-rows flag is applied again to the new check boxes.
        if (AllRowsPicked)
            PickAllRows(AllRowsPicked);
    }

    /// <summary>
    /// Formats the value with UI.ToS for its semantics and right-aligns it. The left margin is 7
    /// when columns auto-resize, otherwise 3. With UI.InchDebug on, cells whose scale is below 0.1
    /// get FBrush.InchBgrd as background.
    /// </summary>
    private TextBlock MakeTextBlock(object obj, ESemantics sem)
    {
        double scale = UI.GetScale(sem) ;
        obj = UI.ToS(obj,sem) ;

        TextBlock tb = new ()
        {
            Text = obj?.ToString(),
            Margin = Geo.Thk((mCB.AutoResizeColumn?7:3), 2,3,0),
            HorizontalAlignment = HorizontalAlignment.Right,
        } ;

        if (scale<0.1 && UI.InchDebug)
            tb.Background = FBrush.InchBgrd ;

        tb.SetFont(Theme.EFont.Label0) ;

        return tb ;
    }

    /// <summary>
    /// Returns a border with 1-unit top and left lines around one of three children: a text block
    /// with a gray suffix when suffix is not null, a check box when pickable, or a plain text
    /// block. The tooltip comes from the source for the object and semantics.
    /// </summary>
    private Border MakeCell(object obj, ESemantics sem = ESemantics.None, bool bold = false, bool left = false, bool readOnly = false, string suffix = null, bool pickable = false)
    {
        object tooltip = mCB.GetTooltip(obj,sem) ;

        TextBlock tb = MakeTextBlock(obj, sem) ;
        if (left) tb.HorizontalAlignment = HorizontalAlignment.Left ;
        // Read-only text uses the gray mROBrush.
        if (readOnly) tb.Foreground = mROBrush ;

        tb.SetFont(Theme.EFont.Label0) ;

        Border bg = new ()
        {
            BorderThickness = Geo.Thk(1, 1, 0, 0),
            BorderBrush = mBorder,
            Background = mTransBrush
        };

        if (suffix == null)
        {
            if (pickable)
            {
                // create a picker
                Controls.PXCheckBox cb ;

                // The check box label is the same UI.ToS text the text block would show.
                cb = UI.MakeCheckBox(UI.ToS(obj,sem), false, 15, 5) ;

                // Only the corner check box, bound to AllRowsState, is drawn light and italic.
                if (obj is AllRowsState)
                {
                    TextBlock.SetFontWeight(cb, FontWeights.Light) ;
                    TextBlock.SetFontStyle(cb, FontStyles.Italic) ;
                }

                if (left)
                    cb.HorizontalAlignment = HorizontalAlignment.Left ;
                else
                    cb.HorizontalAlignment = HorizontalAlignment.Center;

                cb.SetMargin(2, 2, 2, 0);
                cb.VerticalAlignment = VerticalAlignment.Center ;
                cb.IsChecked = GetRowPicked(obj) ;

                // Each toggle writes the row object's IsPicked field through SetRowPicked.
                cb.IsCheckedChanged += (_,_) => SetRowPicked(obj,cb.IsChecked) ;

                bg.Child = cb ;
                cb.IsChecked = GetRowPicked(obj) ;
                cb.ToolTip = tooltip ;
            }
            else
            {
                // just the textbox
                tb.ToolTip = tooltip;
                bg.Child = tb ;
            }
        }
        else
        {
            StackPanel sp = new() { Orientation = Orientation.Horizontal } ;
            sp.Add(tb) ;
            sp.Add(new TextBlock()
            {
                Text = suffix,
                Margin = Geo.Thk(6, 0, 3, 0),
                Foreground = FBrush.GrayText
            }) ;
            bg.Child = sp ;
        }
        return bg ;
    }
    // access to the underlying PXRow
    private static bool GetRowPicked(object row) => PX.GetField<bool>(row, "IsPicked") ;
    /// <summary>
    /// IsPicked is read and written by field name through PX helpers, so these two methods don't
    /// depend on a specific row type.
    /// </summary>
    private static bool SetRowPicked(object row, bool value) => PX.SetField(row, "IsPicked", value) ;

    /// <summary>
    /// Replaces the cell's child with a fresh text block built from the current data, grayed when
    /// read-only. Any check box, status border or TextBox in that cell is dropped. The row must be
    /// in mRowMap, or the dictionary indexer throws.
    /// </summary>
    public void Refresh(object row, int col)
    {
        Border bg = mCells[mRowMap[row],col] ;
        TextBlock tb = MakeTextBlock(mCB.GetData(row, col), mCB.GetSemantics(row, col)) ;
        if (mCB.IsReadOnly(row, col)) tb.Foreground = mROBrush ;
        bg.Child = tb ;
    }
    /// <summary>
    /// Moves editing from the current cell, wrapping at the edges. Tab steps columns (back with
    /// Shift), Up and Down step rows, and any other key, Enter included, does nothing. With 5
    /// columns, Tab from column 4 gives (4+1+5)%5 = 0. It tries at most max(columns, rows) cells
    /// and stops at the first one StartEditing accepts.
    /// </summary>
    private void ShiftFocus(Key key)
    {
        int col = mECol ;
        int row = mRows.IndexOf(mERow);
        if (row == -1) return ;

        int dCol = 0 ;
        int dRow = 0 ;

        // try to find edit-able cell in 'dir' max n times
        int cnt = Math.Max(mCB.Cols, mRows.Count) ;

        switch (key)
        {
            case (Key.Tab):   dCol = UI.ShiftPressed ? -1 : 1 ; break ;
            case (Key.Up  ):  --dRow; break ;
            case (Key.Down):  ++dRow; break ;
        }

        if (dCol==0 && dRow==0)
            return ;

        for (int i=0; i<cnt; ++i)
        {
            col = (col+dCol+mCB.Cols)%mCB.Cols ;
            row = (row+dRow+mRows.Count)%mRows.Count ;

            if (StartEditing(mRows[row],col))
                break ;
        }
    }
    /// <summary>
    /// Commits any pending text first, then clears mTextChanged so that text isn't pushed a second
    /// time. Rows without an IsPicked field are skipped. Each changed row's cell in the current
    /// edit column is refreshed.
    /// </summary>
    private void PickAllRows(bool check)
    {
        TryUpdateData() ;

        mTextChanged = false;

        // one row/layout
        foreach (object g in mCB.Groups)
        {
            foreach (object row in mCB.Rows(g))
            {
                if (!row.IsNull() && !PX.GetField(row,"IsPicked").IsNull())
                {
                    PX.SetField(row, "IsPicked", (check?true:false)) ;
                    Refresh(row, mECol);
                }
            }
        }

        // this will update column[0] left sticky border
        mLeft.Children.Cast<Border>()
             .Select(x => x.Child as StackPanel)
             .Where(x => !x.IsNull())
             .Select(y => y.Children[0] as Controls.PXCheckBox)
             .Where(x => !x.IsNull())
             .ToList()
             .ForEach(x => x.IsChecked = (check?true:false));
        // will update the rest
        mLeft.Children.Cast<Border>()
             .Select(x => x.Child as Controls.PXCheckBox)
             .Where(x => !x.IsNull())
             .ForEach(y => y.IsChecked = (check?true:false)) ;
    }
    /// <summary>
    /// Returns false only when the source rejects the value. A value whose status comes back bad
    /// still returns true, leaving the cell colored with an error tooltip.
    /// </summary>
    private bool PushData(object row, int col, object data)
    {
        // For each Status column of the row, the cell's child becomes the Border the source now
        // returns for that column, and a click handler is added when it isn't null.
        void UpdateStatus(object rowinfo)
        {
            for (int i=0 ; i<mCB.Cols ; ++i)
            {
                if (mCB.GetSemantics(rowinfo, i) == ESemantics.Status)
                {
                    object newobj = mCB.GetData(rowinfo,i);

                    int r = mRowMap[rowinfo] ;
                    Border border = mCells[r,i];

                    border.Child = (Border) newobj ;

                    if (newobj!=null)
                        border.MouseDown += OnCellClicked ;

                    mCells[r,i]=border;
                }
            }
        }
        // Returns true for OK. Otherwise it colors the cell for warning or error, sets the tooltip
        // from XLator.XL, and refreshes the row's last column when error descriptions are shown.
        bool IsCellOK(Border border, object rowinfo, int col)
        {
            var (status, err) = mCB.GetStatus(rowinfo, col) ;

            if (status==St.OK)
                return true ;

            if (status==St.Warn)
                border.Background = FBrush.WarnCell ;
            else if (status == St.Bad)
                border.Background = FBrush.ErrorCell ;

            border.ToolTip = XLator.XL(err) ;

            if (mCB.ShowErrorDesc)
                Refresh(rowinfo, mCB.Cols-1);
            return false ;
        }
        // Clears the background and tooltip only if the cell was colored for warning or error, and
        // then refreshes the last column when descriptions are shown.
        void Reset(Border border, object rowinfo)
        {
            if (border.Background == FBrush.ErrorCell || border.Background == FBrush.WarnCell)
            {
                // reset to default
                border.Background = mTransBrush ;
                border.ToolTip = null;

                if (mCB.ShowErrorDesc)
                    Refresh(rowinfo, mCB.Cols-1);
            }
        }

        // Nothing changes on screen if the source refuses the value.
        if (!mCB.SetData(row, col, data))
            return false ;

        // Validation happens only with error descriptions on. A failed check ends here unless
        // picked-row editing is on, in which case the value still spreads to the picked rows.
        if (mCB.ShowErrorDesc)
        {
            Border border = mCells[mRowMap[row],col] ;
            bool ok = IsCellOK(border,row,col) ;
            if (!ok && !EditPickedRows)
                return true ; // violated

            if (ok)
                Reset(border,row);
        }

        // Check if need to repeat for the selected rows
        var all_rows = EditPickedRows && GetRowPicked(row);

        // propagate changes to all selected rows
        if (all_rows)
        {
            // Writes the same value into every picked row, the edited one included, so SetData
            // runs twice for that row. Each cell is then validated, refreshed and given the value
            // as its tooltip.
            foreach (object g in mCB.Groups)
            {
                foreach (object rowinfo in mCB.Rows(g))
                {
                    // next row please
                    if (all_rows && !GetRowPicked(rowinfo)) continue ;

                    mCB.SetData(rowinfo, col, data);

                    Border border = mCells[mRowMap[rowinfo],col] ;
                    if (IsCellOK(border,rowinfo,col))
                        Reset(border,rowinfo);

                    Refresh(rowinfo, col) ;

                    // check for dependent columns
                    if (mCB.IsActive(col))
                        UpdateStatus(rowinfo);

                    // Enum values get a tooltip from XLator.XL; any other value is used as the
                    // tooltip object as is.
                    if (data is Enum)
                        border.ToolTip = XLator.XL(data);
                    else
                        border.ToolTip = data ;
                }
            }
        }
        else
        {
            // Single-row path, taken when picked-row editing is off or the edited row isn't
            // picked.
            Border border = mCells[mRowMap[row], col] ;
            if (IsCellOK(border, row, col))
                Reset(border, row);

            // check for dependent columns
            if (mCB.IsActive(col))
                UpdateStatus(row);

            if (data is Enum)
                border.ToolTip = XLator.XL(data);
            else
                border.ToolTip = data ;
        }

        return true ;
    }
    /// <summary>
    /// Collapsing sets the group's rows to height 0 in both grids, and expanding restores myRow.
    /// The icon is swapped only when more than one group built an icon; a collapsed group shows
    /// expand-open.
    /// </summary>
    private void SetGroupSize(object group)
    {
        bool collapse = mCollapsed.Contains(group) ;
        GridLength height = new GridLength(collapse?0:myRow) ;

        foreach (var row in mCB.Rows(group))
        {
            int index = mRowMap[row];
            mCore.RowDefinitions[index].Height = height ;
            mLeft.RowDefinitions[index].Height = height ;
        }

        if (mExpandMap.Count>1)
            mExpandMap[group].Source = UI.GetUIIcon(collapse?"expand-open":"expand-close", 16) ;
    }

    // Sequence of cell controls and operations
    //
    // OnCellClicked (to the non editing cell)
    //  - StopEditing (previous selection, if any)
    //  - StartEditing (new cell)
    //      create TextBox child
    //      set its text to current cell value
    //
    // either stop editing by TAB ENTER and UP, DOWN arrows
    // or move to other cell by edit-able cell
    //
    // OnTextBoxKeyDown
    // - TryUpdateData
    // - StopEditing
    // - ShiftFocus
    //
    // OnChoiceKey
    // - StopEditing
    // - ShiftFocus (new edit-able cell)
    //   StartEditing
    private bool StartEditing(object row, int col)
    {
        // Returns false for read-only cells and cells with null data, which lets ShiftFocus and
        // OnGotFocus skip them. On success it records mERow and mECol.
        mTextChanged = false;

        if (mCB.IsReadOnly(row,col))
            return false ;

        object obj = mCB.GetData(row,col) ;
        if (obj == null)
            return false ;

        mERow = row ;
        mECol = col ;

        Border border = mCells[mRowMap[mERow],col] ;

        ESemantics sem = mCB.GetSemantics(row, col);

        // Enums and dropdown or scope cells are edited by cycling values with keys. The border is
        // highlighted, takes key input for OnChoiceKey, and is focused later through PX.Post.
        if (obj is Enum || sem == ESemantics.Dropdown || sem == ESemantics.Scope)
        {
            border.Background = mSelBrush ;
            border.KeyDown += OnChoiceKey ;

            mECombo = true ;
            mEBorder = border ;

            PX.Post(()=>
            {
                border.Focusable = true ;
                border.Focus() ;
            }) ;

            return true ;   // we control selection
        }

        switch (sem)
        {
            // Date cells keep an error color, but not a warning color, and wait for a second click
            // to open the date picker.
            case ESemantics.DateTime:

                if (border.Background != FBrush.ErrorCell)
                    border.Background = mSelBrush ;

                mESem = sem;
                mEBorder = border;

                PX.Post(()=>
                {
                    border.Focusable = true ;
                    border.Focus() ;
                }) ;

                return true ; // external picker

            // Stock item cells keep both error and warning colors and open their list on a second
            // click.
            case ESemantics.StockItem:

                if (border.Background != FBrush.ErrorCell
                        && border.Background != FBrush.WarnCell)
                    border.Background = mSelBrush ;

                mESem = sem;
                mEBorder = border;

                PX.Post(()=>
                {
                    border.Focusable = true ;
                    border.Focus() ;
                }) ;

                return true ; // external picker

            // Heat number cells are highlighted whatever their status color and open their list on
            // a second click.
            case ESemantics.HeatNumber:

                border.Background = mSelBrush ;

                mESem = sem;
                mEBorder = border;

                PX.Post(()=>
                {
                    border.Focusable = true ;
                    border.Focus() ;
                }) ;

                return true ; // external picker
        }

        // All other cells get a right-aligned, borderless TextBox holding the formatted current
        // value.
        string text = UI.ToS(obj, sem).ToString() ;

        mBox = new()
        {
            Text = text,

            Background = Brushes.Transparent,
            Margin = Geo.Thk(1, 0, 1, 0),
            BorderThickness = Geo.Thk(0),

            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,

            AcceptsReturn = false,
            AcceptsTab = false
        } ;

        // Customer cells get suggestions from fnSearch, a local function that can be used before
        // its declaration.
        if (sem == ESemantics.Customer)
            mBox.EnableSuggesion(fnSearch);

        // Collects customer names that start with the term and then names that contain it, removes
        // duplicates and sorts by name, so the order is alphabetical. It takes the first cnt names
        // and adds one empty entry in front. With no match it returns an empty array. Example:
        // term "ab" with names Cab and Abe gives "", Abe, Cab.
        IEnumerable fnSearch(string term, int cnt)
        {
            string[] st = new[] { "" };

            // we'll search the global list of names
            var names = Customer.All.Select(x => x.Name);

            names = names.Where(x => x.StartsWithIC(term)).Concat(
                    names.Where(x => x.ContainsIC(term)))
                  .Distinct()
                  .OrderBy(x => x);

            return names.Any() ? st.Concat(names.Take(cnt)) : Array.Empty<string>();
        }

        // PreviewKeyDown lets Tab, Enter and the arrow keys be handled before the TextBox acts on
        // them.
        mBox.PreviewKeyDown += OnTextBoxKeyDown ;
        mBox.TextChanged += OnTextBoxTextChanged ;

        // The TextBox replaces the cell's text block; StopEditing's Refresh rebuilds the text
        // block later.
        border.Child = mBox ;

        // need to post it to the FIFO so OnGotFocus is called first
        PX.Post(()=>
        {
            mBox.Focus() ;
            mBox.SelectAll() ;
        }) ;

        return true ;
    }
    /// <summary>
    /// Refresh rebuilds the cell from stored data, so text not committed by TryUpdateData is
    /// dropped. A choice or picker border loses its highlight unless it shows an error or warning,
    /// stops taking focus, and loses its OnChoiceKey handler.
    /// </summary>
    private void StopEditing()
    {
        if (mBox!=null)
        {
            Refresh(mERow,mECol);
            mBox=null ;
        }

        if (mEBorder != null)
        {
            if (mEBorder.Background != FBrush.ErrorCell
                    && mEBorder.Background != FBrush.WarnCell)
                mEBorder.Background = Brushes.Transparent ;

            mEBorder.Focusable = false;
            mEBorder.KeyDown -= OnChoiceKey ;
            mEBorder = null;
            mECombo = false ;
        }
    }
    /// <summary>
    /// Commits the TextBox only if its text changed. Numbers are parsed, or evaluated as an
    /// expression with degrees, and a failure returns false so the caller keeps editing. The result
    /// is divided by the column scale and clamped to the range. Example: scale 10, text "50", range
    /// 0 to 3 gives 5, clamped to 3.
    /// </summary>
    private bool TryUpdateData()
    {
        // don't need to do anything when pruely custom cell
        if (mTextChanged && mBox!=null)
        {
            var store = mCB.GetData(mERow,mECol);

            if (store == null)
                return true ;

            if (store.GetType().IsNumeric() )
            {
                if (!BA.TryParse(mBox.Text,out double number))
                {
                    var evalr = new DEval() { Degrees = true };
                    if (evalr.Evaluate(mBox.Text, out number) != DEval.EStatus.OK)
                        return false;
                }

                ESemantics sem = mCB.GetSemantics(mERow, mECol);
                mCB.GetRange(mERow, mECol, out double min, out double max);

                number = (number/UI.GetScale(sem)).Clamp(min,max);
                return PushData(mERow, mECol,
                                store is float
                                    ? (object)(float) number
                                    : number
                                    );
            }

            // Strings and Name cells are pushed as typed. Other stored types are not written, and
            // the method still returns true.
            if (store is string || mCB.GetSemantics(mERow,mECol)==ESemantics.Name)
                return PushData(mERow, mECol, mBox.Text) ;
        }
        return true ;
    }
    /// <summary>
    /// Builds header and body cells and sets column widths. A fixed control Width is split evenly
    /// across the columns. Otherwise each column gets the larger of its semantic default and the
    /// measured header width; for example, a Level header 55 wide gets 120. With auto-resize, a
    /// wider body cell widens its column, except in Status columns.
    /// </summary>
    private void PlaceUIElements()
    {
        ///////// run once
        //
        // Create headers with their width values
        // Create rows of stuff
        List<double> colWidths = new List<double>(mCB.Cols) ;
        int cols = mCB.Cols ;

        int rows = 0 ;

        double GetDefWidth(ESemantics sem) => sem switch
        {
            ESemantics.Level => 120,
            ESemantics.Status => 100,
                           _ => 40
        };

        foreach (var g in mCB.Groups)
            rows += mCB.Rows(g).Count ;

        // A single header row; body cells are collected first and placed later by AddToTable.
        var headerElems = new FrameworkElement[1, cols];         // one row
        var rowElements = new FrameworkElement[rows, cols];

        // Measure headers and find out columns' width
        for (int i = 0; i < cols; ++i)
        {
            ESemantics csem = mCB.GetSemantics(null,i);

            Border border = MakeCell(mCB.ColName(i), bold: true) ;
            border.BorderThickness = Geo.Thk(1, 0, 0, 0) ;
            headerElems[0, i] = border;

            colWidths.Add(!double.IsNaN(Width)
                            ? Width / cols
                            : Math.Max(GetDefWidth(csem), border.Measure(false).Width));
        }

        // this way we are using core as a table (this is why it has 2 'AddColumn')
        mCells = new Border[mLeft.RowDefinitions.Count,cols] ;

        // Create rows of stuff
        for (int col = 0; col < cols; ++col)
        {
            // Col: measure everything in col f[*,z], and track size changes
            int k = 0;
            // k counts body rows across groups in the same order AddToTable walks them, so
            // rowElements[k, col] lines up with the right row.
            foreach (object g in mCB.Groups)
            {
                var rowlist = mCB.Rows(g);

                for (int i = 0; i < rowlist.Count; ++i)
                {
                    object row = rowlist[i] ;

                    ESemantics sem = mCB.GetSemantics(row, col);
                    object data = mCB.GetData(row, col) ;
                    bool readonly_ = mCB.IsReadOnly(row, col);

                    // Status cells are created with empty text; their content is the Border the
                    // source returns as data.
                    Border cell = MakeCell(sem == ESemantics.Status ? "" : data, sem, false, false, readonly_) ;

                    // Row and column are kept in the Tag so the click handler can find the cell's
                    // data.
                    cell.Tag = new object[] { row, col } ;      // used by OnCellClick
                    var status = mCB.GetStatus(row, col);

                    if (status.Item1 != St.OK)
                    {
                        if (status.Item1 == St.Bad)
                            cell.Background = FBrush.ErrorCell ;
                        else if (status.Item1 == St.Warn)
                            cell.Background = FBrush.WarnCell ;
                        cell.ToolTip = XLator.XL(status.Item2) ;
                    }

                    // this is a composite element with its own semantics (don't want to create new ESemantics because add to the xls)
                    if (sem == ESemantics.Status && !mCB.AutoResizeColumn)
                    {
                        // Without auto-resize, the status Border is put in right away; the check
                        // below does it again for any Border data.
                        cell.Child = (Border) data ;
                    }

                    // Cells with null data get no click handler, matching StartEditing's refusal
                    // of null data.
                    if (data != null)
                         cell.MouseDown += OnCellClicked ;

                    // add to core grid, row offset
                    int r = mRowMap[row];
                    mCells[r, col] = cell ;

                    // Ref should be a child
                    if (sem == ESemantics.Status)
                        if (data is Border border && border != null)
                            cell.Child = border ;

                    rowElements[k, col] = cell;

                    // Body cells are measured only when auto-resizing, because fixed widths come
                    // from the source.
                    if (mCB.AutoResizeColumn)
                    {
                        double w = cell.Measure(false).Width;
                        if (sem != ESemantics.Status && w > colWidths[col])
                            colWidths[col] = w;
                    }

                    k++;
                }
            }
        }

        AddToTable() ;

        void AddToTable()
        {
            // columns are in mCore and mTop
            for (int i = 0; i < cols ; i++)
            {
                int countrows = 0 ;
                // Auto-resize uses the measured widths; otherwise each column's width comes from
                // the source.
                double tempWidth = mCB.AutoResizeColumn ? colWidths[i] : mCB.ColWidth(i);
                mTop.AddColumn(tempWidth) ;
                mCore.AddColumn(tempWidth) ;
                // The header column keeps its name in Tag.
                mTop.ColumnDefinitions[i].Tag = mCB.ColName(i);

                mTop.Add(headerElems[0, i], 0, i) ;

                // enumerate groups
                foreach (object g in mCB.Groups)
                {
                    var glist = mCB.Rows(g) ;

                    // enumerate rows in groups
                    for (int r = 0; r < glist.Count; r++)
                    {
                        // Body cells go to the row index stored in mRowMap, so group header rows
                        // in the core are skipped.
                        object row = glist[r] ;

                        // there is a row dimension offset between top and core
                        mCore.Add(rowElements[countrows, i], mRowMap[row], i);

                        countrows++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Does nothing for an empty table. It resumes editing the last cell if that still works.
    /// Otherwise it moves down from row 0, which tries row 1 first and wraps around; with a single
    /// row it tries row 0 again.
    /// </summary>
    protected override void OnGotFocus(RoutedEventArgs e)
    {
        if (mRows.Count==0 || mCB.Cols==0)
            return ;

        if (mERow != null && StartEditing(mERow, mECol))
            return ;

        mERow = mRows[0] ;
        ShiftFocus(Key.Down);
    }
    /// <summary>
    /// A click on the cell being edited opens that cell's picker or cycles its choice. A click
    /// elsewhere commits the current edit, stops it and starts editing the clicked cell.
    /// </summary>
    private void OnCellClicked(object sender, MouseButtonEventArgs e)
    {
        Border border = (Border)sender;

        object[] o = (object[]) border.Tag;
        object row = o[0] ;
        int col = (int) o[1] ;

        // No action on read-only and no-data-associated cells (element zero)
        if (mCB.IsReadOnly(row,col))
            return ;

        if (mEBorder == border)
        {
            if (mECombo)
            {
                var datum = mCB.GetData(mERow,mECol) ;
                var scope = mCB.GetScope(mERow,mECol) ;

                // Choices with two entries or fewer just toggle, as Space does.
                if (scope.Count <= 2)
                {
                    OnChoiceKey(Key.Space) ;
                    return ;
                }

                // Pick non-negative entry forced
                int index = scope.IndexOf(datum);
                // The picker list is built from XLator.XL of each choice. A result of -1 or the
                // current index leaves the data as it is.
                int picked = UI.PickOne(scope.Cast<object>().Select(a => XLator.XL(a)), index, true);

                if (picked != -1 && picked != index)
                {
                    PushData(mERow,mECol, scope[picked]) ;
                    Refresh(mERow, mECol);

                    // With auto-resize the whole source is refreshed, so the new value's width can
                    // be applied.
                    if (mCB.AutoResizeColumn)
                        mCB.Refresh();

                    return ;
                }
            }
            else
            {
                switch (mESem)
                {
                    case ESemantics.DateTime:

                        // Dates are stored as int. A writable cell with bad status opens the
                        // picker at today's value from BConverters.DTToDue. If the picker returns
                        // the value it was given and that still equals the stored one, nothing is
                        // pushed.
                        int datevalue = (int) mCB.GetData(mERow,mECol);

                        if (!mCB.IsReadOnly(mERow,mECol) && mCB.GetStatus(mERow,mECol).Item1 == St.Bad)
                            datevalue = BConverters.DTToDue(DateTime.Today) ;

                        int retval = Controls.PXDatePicker.Pick(datevalue);

                        if (retval == datevalue && retval == (int) mCB.GetData(mERow,mECol))
                            return ;

                        PushData(mERow, mECol, retval) ;
                        Refresh(mERow, mECol) ;
                        break ;

                    case ESemantics.StockItem:

                        // The choices are the FName of each raw material, and the current value is
                        // found by its text.
                        var mtlist = Sheet.RawMaterials.Select(x => x.FName).ToList() ;
                        var oldMT = mCB.GetData(mERow, mECol).ToS(ESemantics.None) ;
                        int mtindex = mtlist.IndexOf(oldMT) ;

                        int mtpicked = UI.PickOne(mtlist, mtindex, false) ;

                        if (mtpicked == -1 || mtpicked == mtindex)
                            return ;

                        PushData(mERow,mECol, mtlist[mtpicked]) ;
                        Refresh(mERow,mECol);
                        break ;

                    case ESemantics.HeatNumber:

                        // couple refs
                        var layout = (Layout) row ;
                        // The row must be a Layout here, since it is cast directly. Each entry
                        // pairs a heat number with a quantity and is shown as "heat (qty)".
                        var quants = EntityUtils.GetHeatNumbersWithQty(layout).ToList() ;

                        string oldHeat = mCB.GetData(mERow,mECol).ToS(ESemantics.None) ?? "";

                        int heatindex = quants.IndexOf(x => x.Item1 == oldHeat);

                        int heatpicked = UI.PickOne(quants.Select(x => $"{x.Item1} ({x.Item2})"), heatindex,false) ;

                        if (heatpicked == -1 || heatpicked == heatindex)
                            return ;

                        // correct copies
                        var heat = quants[heatpicked].Item1;
                        var q = quants[heatpicked].Item2;

                        // With sheet inventory updates on, a heat whose quantity is below the
                        // layout's copies is stored as null. For example, 5 copies against a
                        // quantity of 3 stores null.
                        if (PX.Settings.Job.UpdateSheetInventory && layout.Copies > q)
                            heat = null ;
                        
                        PushData(mERow,mECol, heat);
                        Refresh(mERow,mECol);
                        break ;
                }
                return ;
            }
        }
        else
        {
            // stop/finalize editing current (maybe same) location
            TryUpdateData() ;
            StopEditing() ;

            // start fresh some fresh action
            StartEditing(row,col) ;
        }
    }
    /// <summary>
    /// Marks the key as handled only when the overload below used it.
    /// </summary>
    private void OnChoiceKey(object sender, KeyEventArgs e)
    {
        e.Handled = OnChoiceKey(e.Key) ;
    }
    /// <summary>
    /// Space and PageDown step forward and PageUp steps back. Up and Down step only with Alt, Shift
    /// or Ctrl held. The index wraps: with 3 choices at index 0, one step back gives (0-1+6)%3 = 2.
    /// A value missing from the scope (IndexOf -1) moves forward to index 0. Plain Tab, Up and Down
    /// end editing and move; other keys return false.
    /// </summary>
    private bool OnChoiceKey(Key key)
    {
        int delta = 0 ;

        switch (key)
        {
            case (Key.Space ):
                delta = 1 ;
                break ;

            case (Key.Up    ):
                if (UI.AltPressed || UI.ShiftPressed || UI.CtrlPressed)
                    delta = -1 ;
                break ;

            case (Key.Down  ):
                if ( UI.AltPressed || UI.ShiftPressed || UI.CtrlPressed)
                    delta = 1 ;
                break ;

            case (Key.PageDown):
                delta = 1 ;
                break ;

            case (Key.PageUp):
                delta = -1 ;
                break ;
        }

        if (delta != 0)
        {
            object datum = mCB.GetData(mERow,mECol) ;
            IList scope = mCB.GetScope(mERow,mECol) ;

            int index = (scope.IndexOf(datum) + delta + 2*scope.Count) % scope.Count ;

            PushData(mERow, mECol, scope[index]);
            Refresh(mERow, mECol);

            return true ; // don't shift focus, because it is part of the control
        }

        if (key == Key.Tab || key == Key.Up || key == Key.Down)
        {
            StopEditing() ;
            ShiftFocus(key);
            return true ;
        }

        return false ;
    }
    private void OnTextBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only typed changes mark the box as dirty, since StartEditing clears the flag after
        // setting the first text.
        mTextChanged = true ;
    }
    /// <summary>
    /// Escape drops the typed text through StopEditing's Refresh. Tab, Enter, Up and Down commit
    /// first; a failed commit keeps the box open and the key is still consumed. Other keys return
    /// before Handled is set, so typing reaches the TextBox.
    /// </summary>
    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case (Key.Escape):
                StopEditing() ;
                break ;
            case (Key.Tab):
            case (Key.Enter):
            case (Key.Up):
            case (Key.Down):

                if (TryUpdateData())
                {
                    StopEditing() ;
                    ShiftFocus(e.Key);
                }
                break;
            default:
                return ;
        }
        e.Handled = true ;
    }
    private void OnToggleGroup(object sender, MouseButtonEventArgs e)
    {
        // Both the left and the core group borders carry the group object in Tag.
        object g = (sender as Border).Tag ;

        // HashSet.Add returns false if the group was already collapsed, in which case it is
        // removed, so each click toggles.
        if (!mCollapsed.Add(g)) mCollapsed.Remove(g);

        SetGroupSize(g);
    }

    // Data
    private Border[,]           mCells ;

    /// <summary>
    /// Set only while a TextBox is editing; TryUpdateData and StopEditing check it.
    /// </summary>
    private TextBox             mBox;
    /// <summary>
    /// The border being edited by choice or external picker, cleared by StopEditing.
    /// </summary>
    private Border              mEBorder;
    /// <summary>
    /// Set by typing in the TextBox; TryUpdateData commits only when it's true.
    /// </summary>
    private bool                mTextChanged ;
    private bool                mECombo ;           // unified value selection by arrows picked two states with accent(mSelBrush)
    private ESemantics          mESem ;             // semantics of the cell edited by an external picker
    /// <summary>
    /// Also the default target when the control gets focus; first set to the first row by
    /// BuildContent.
    /// </summary>
    private object              mERow ;
    private int                 mECol ;

    private readonly PXTableData mCB ;

    private readonly Brush mROBrush     = new SolidColorBrush(Color.FromRgb(128, 128, 134));
    /// <summary>
    /// Alpha 1 of 255: close to invisible, yet a brush of its own, separate from the error and
    /// warning brushes.
    /// </summary>
    private readonly Brush mTransBrush  = new SolidColorBrush(Color.FromArgb(1, 216, 216, 224));
    private readonly Brush mSelBrush    = new SolidColorBrush(Color.FromArgb(255, 151, 192, 237));
    private readonly Brush mBorder      = FBrush.CellBorder;
    /// <summary>
    /// Maps each row object to its row index in both the left grid and the core grid, which is also
    /// the first index of mCells.
    /// </summary>
    private readonly Dictionary<object,int> mRowMap = new() ;
    /// <summary>
    /// Rows in display order across groups; ShiftFocus steps through this list.
    /// </summary>
    private readonly List<object> mRows = new() ;

    // UI
    private DockPanel           mDock ;
    private Grid                mTop ;
    private Grid                mLeft ;
    private Grid                mCore ;
    private ScrollViewer        mTopS ;
    private ScrollViewer        mLeftS ;
    private ScrollViewer        mCoreS ;

    private double              myRow ;     // row height

    /// <summary>
    /// Groups collapsed by clicking; BuildContent keeps it across rebuilds.
    /// </summary>
    private readonly HashSet<object> mCollapsed = new() ;
    private readonly Dictionary<object, Image> mExpandMap = new() ;

    // left top corner checkbox to pick all or none rows
    private readonly AllRowsState mAllRows ;         // to sync state without calling PickAllRows
    /// <summary>
    /// The corner check box, set only when rows can be picked.
    /// </summary>
    private Controls.PXCheckBox mAllRowsCheck ;     // to update visuals
    /// <summary>
    /// When true, a value entered in a picked row is copied to every picked row, and it is copied
    /// even when validation fails.
    /// </summary>
    public bool EditPickedRows = true ;             // design-time control of selective editing in PXTable
}
