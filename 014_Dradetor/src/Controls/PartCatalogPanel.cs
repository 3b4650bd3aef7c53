/*
 * Shows a checkable, sortable, groupable list of rows loaded from the database in one of three
 * ways: plain part documents, the current order's job items, or assemblies each followed by their
 * BOM parts. Setting DataSource rebuilds the columns and reloads the rows; GroupBy and SearchText
 * only refilter and regroup the loaded list through Refresh. Changes to a row's IsPicked or
 * IsSelected are passed on through PartDataChanged. Clicking the header check box picks or unpicks
 * all shown rows, and clicking a column header sorts by it, with an arrow adorner showing the
 * direction.
 */
using static Dradetor.PartCatalog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dradetor.Controls {
   class PartCatalogPanel : UserControl {

      /// <summary>
      /// Chooses which Load method Rebuild calls and which extra columns it adds.
      /// </summary>
      public enum EDataSource
         { Parts, Assemblies, Orders }
         
      /// <summary>
      /// Except for None, each name must match a PartInfo property, because columns, sorting and
      /// grouping all use the enum name as a property path.
      /// </summary>
      public enum ECol { None, Name, RM, Qty, Thickness, Modified, State, Width, Height, Grain, OrderID, PartOrder }

      /// <summary>
      /// Row model. Only IsPicked and IsSelected raise change notifications, and only when the
      /// value really changes, so PartDataChanged fires once per actual change.
      /// </summary>
      public class PartInfo : Notifiable {
         bool mPicked = false, mSelected = false;
         public bool IsPicked {
            get => mPicked;
            set { if( mPicked == value ) return; mPicked = value; Changed( "IsPicked" ); }
            }

         public bool IsSelected {
            get => mSelected;
            set { if( value == mSelected ) return; mSelected = value; Changed( "IsSelected" ); }
            }

         public string Name { get; set; }
         public float Thickness { get; set; }
         public string RM { get; set; }
         public int Qty { get; set; }
         public string Modified { get; set; }
         public string State { get; set; }
         public Part PartData { get; set; }
         public float Width { get; set; }
         public float Height { get; set; }
         public string Grain { get; set; }
         public string OrderID { get; set; }
         public string Tag { get; set; }
         public string PartOrder { get; set; }
         public object AssyData { get; set; }
         }

      /// <summary>
      /// Draws a small filled triangle at the right edge of the sorted column header: pointing up
      /// for ascending, down for descending.
      /// </summary>
      public class SortAdorner : Adorner {
         static readonly Geometry Asc = Geometry.Parse( "M 0 4 L 3.5 0 L 7 4 Z" );
         static readonly Geometry Desc = Geometry.Parse( "M 0 0 L 3.5 4 L 7 0 Z" );
         GridViewColumnHeader mOwner;

         public SortAdorner( UIElement element, ListSortDirection dir ) : base( element ) {
            Direction = dir;
            mOwner = element as GridViewColumnHeader;
            Margin = Geo.Thk( 1, 0, 0, 0 );
            }

         protected override void OnRender(DrawingContext drawingContext) {
            base.OnRender(drawingContext);
            // For a header 100 wide and 24 high, the 7 by 4 triangle is drawn from x = 90 and y =
            // 9.5.
            var trans = new TranslateTransform(
             mOwner.ActualWidth - 10, (mOwner.ActualHeight - 5) / 2);
            drawingContext.PushTransform(trans);

            var geo = Direction == ListSortDirection.Descending ? Desc : Asc;

            drawingContext.DrawGeometry(Brushes.Black, null, geo);
            drawingContext.Pop();
            }

         public ListSortDirection Direction { get; private set; }
         }

      public event Action<PartInfo> PartDataChanged;
      List<PartInfo> mPartList = new();
      ECol mGroupBy;
      string mSearchText = "";
      EDataSource mSource;
      readonly PXListView mPartsListView;
      GridViewColumnHeader mGVSortColumn;
      SortAdorner mSortAdorner;
      /// <summary>
      /// Captured once at construction and used by LoadOrders and LoadAssemblies, while LoadParts
      /// reads PX.Env.UIDecimals each time.
      /// </summary>
      short UIDecimals = PX.Env.UIDecimals;

      public PartCatalogPanel() {
         DockPanel dp = new DockPanel { LastChildFill = false }.Set( VerticalAlignment.Top );
         mPartsListView = new PXListView { Height = 400 }.EnsureContainerStyle<PXListView>();
         dp.Add( mPartsListView, Dock.Top );
         Content = dp;
         // mSource starts as Parts, so this first Rebuild loads plain parts; setting DataSource to
         // Parts later returns early and does not reload.
         Rebuild();
         }

      public IEnumerable<PartInfo> Parts => mPartList;

      public ECol GroupBy {
         get => mGroupBy;
         set { if( mGroupBy == value ) return; mGroupBy = value; Refresh(); }
         }

      public EDataSource DataSource {
         get => mSource;
         set {
            if( mSource == value ) return;
            mSource = value;
            Rebuild();
            }
         }

      public string SearchText {
         get => mSearchText;
         set {
            if( mSearchText == value ) return;
            mSearchText = value;
            // Refresh is handed to Act.Delay instead of being called here directly.
            Act.Delay( Refresh, 250, int.MaxValue, true );
            }
         }

      /// <summary>
      /// A blank search shows the whole list; otherwise only rows whose Name passes ContainsIC
      /// against the search text are shown.
      /// </summary>
      void Refresh() {
         IEnumerable<PartInfo> data = mSearchText.IsBlank() ?
            mPartList :
            mPartList.Where( x => x.Name.ContainsIC( mSearchText ) );

         mPartsListView.ItemsSource = data;

         if( DataSource == EDataSource.Assemblies ) {
            // Assemblies are always grouped by Tag, which holds the assembly title, so each
            // assembly row sits with its BOM parts whatever GroupBy says.
            mPartsListView.GroupBy( "Tag" );
            return;
            }

         if( GroupBy == ECol.None ) {
            CollectionViewSource.GetDefaultView( mPartList )?.GroupDescriptions.Clear();
            return;
            }
         // The enum name is the property path, so ECol.RM groups rows on PartInfo.RM.
         mPartsListView.GroupBy( GroupBy.ToString() );
         }

      /// <summary>
      /// Builds a fresh GridView: a pick column whose header is a check box, then the data columns
      /// for the current source. It then loads rows, wires change forwarding and rebinds the list.
      /// </summary>
      void Rebuild() {
         DataTemplate dt = new();
         FrameworkElementFactory chk_box = new FrameworkElementFactory( typeof( CheckBox ), "content" );
         // The "pick" tag lets OnListviewColumnClick tell header check box clicks apart from
         // column header clicks, since both arrive as Click events.
         chk_box.SetValue( Button.TagProperty, "pick" );
         dt.VisualTree = chk_box;
         List<ECol> L = new() { ECol.Name, ECol.RM, ECol.Thickness, ECol.Modified, ECol.State, ECol.Width, ECol.Height, ECol.Grain };
         GridView gridview = new();
         GridViewColumn pick_picked = new GridViewColumn
            {
            CellTemplate = FindResource( "PartSelection" ) as DataTemplate,
            HeaderTemplate = dt
            };
         mPartsListView.AddHandler( ButtonBase.ClickEvent, new RoutedEventHandler( OnListviewColumnClick ) );
         gridview.Columns.Add( pick_picked );
         if( DataSource == EDataSource.Orders ) {
            // For orders the inserts give Name, RM, Thickness, Qty, OrderID, PartOrder, Modified,
            // State, Width, Height, Grain.
            L.Insert( 3, ECol.Qty );
            L.Insert( 4, ECol.OrderID );
            L.Insert( 5, ECol.PartOrder );
            }

         if( DataSource == EDataSource.Assemblies ) {
            // For assemblies Qty goes after Thickness, ahead of Modified.
            L.Insert( 3, ECol.Qty );
            }

         L.ForEach( x => gridview.Columns.Add( new GridCol( x ) ) );

         mPartsListView.View = gridview;

         switch( DataSource ) {
            case EDataSource.Parts: LoadParts(); break;
            case EDataSource.Orders: LoadOrders(); break;
            case EDataSource.Assemblies: LoadAssemblies(); break;
            }

         // Subscribing only after loading matters because LoadOrders and LoadAssemblies swap
         // mPartList for a new list of new rows.
         mPartList.ForEach(info => info.PropertyChanged += ( a, b ) => PartDataChanged?.Invoke(info)) ;

         // Clearing first makes the view rebind even when ItemsSource already holds this same
         // list, as after LoadParts.
         mPartsListView.ItemsSource = null;
         mPartsListView.ItemsSource = mPartList;

         Refresh();
         }

      /// <summary>
      /// Loads every document whose profile is Part into a fresh DBSet and keeps those that are
      /// Part objects, reusing the current list instance.
      /// </summary>
      void LoadParts() {
         mPartList.Clear();

         var docs = DB.QueryCol<Id>("SELECT ID FROM Documents WHERE ProfileID={0}", P.Part);
         DBSet set = new DBSet(false);
         // The set is left empty when the query returns no IDs.
         if( !docs.IsBlank() ) set.Documents.Load( docs );

         foreach( Document doc in set.Documents ) {
            if( doc is Part ) {
               Part prt = ( doc as Part );

               PartInfo info = new ()
                  {
                  Thickness = ( prt.Thickness + 0f).ToUnit(PX.Env.UIDecimals),
                  Name = prt.Name,
                  RM = prt.RM.IsNull() ? "-" : prt.RM,
                  Modified = prt.TSModified.IsNull() ? "-" : prt.TSModified.TSToDT().XL(),
                  State = doc.StateID.XL(),
                  PartData = prt,

                  Width = prt.Size2D.X.ToUnit(PX.Env.UIDecimals),
                  Height = prt.Size2D.Y.ToUnit(PX.Env.UIDecimals),
                  Grain = prt.Grain.XL()
                  };
               mPartList.Add( info );
               }
            }
         }

      /// <summary>
      /// Fetches the job for Job.OrderID and its items with an OrderID above zero, then wraps each
      /// item in a PartVM to get the job item and its part together.
      /// </summary>
      void LoadOrders() {
         mPartList.Clear();
         var job = DB.FetchOne<Job>(Job.OrderID);
         var parts = DB.Fetch<JobItem>("OrderID > 0 AND JobID={0}",job.ID);

         List<PartVM> prtVMs = new();
         parts.ForEach( x => prtVMs.Add( new PartVM(x) ) );

         List<PartInfo> lst = new();
         foreach( var p in prtVMs ) {
            var ji = p.JobItem;
            var prt = p.Item;

            PartInfo info = new ()
               {
               PartData = prt,
               Name = ji.PartName,
               RM = prt.RM ?? "-",
               Qty = ji.Qty,
               Thickness = prt.Thickness.ToUnit( UIDecimals ),
               Grain = prt.Grain.XL(),
               Width = prt.Size2D.X.ToUnit( UIDecimals ),
               Height = prt.Size2D.Y.ToUnit( UIDecimals ),
               State = prt.StateID.XL(),
               Modified = prt.TSModified.TSToDT().XL(),
               OrderID = $"OR{ji.OrderID}",
               PartOrder = ji.PONumber
               };
            lst.Add( info );
            }

         mPartList = lst;
         }

      /// <summary>
      /// For each assembly, adds one header row with empty size fields and the assembly in
      /// AssyData, then one row per part listed in its BOM. All rows of one assembly share Tag, so
      /// Refresh groups them together.
      /// </summary>
      void LoadAssemblies() {
         mPartList.Clear();

         var assys = DB.Fetch<Assy>();
         List<PartInfo> lst = new();
         foreach( var assy in assys ) {
            // Title "Desk" with comments "oak" gives "Desk (oak)"; blank comments give just
            // "Desk".
            string name = assy.Comments.IsBlank() ? assy.Title : $"{assy.Title} ({assy.Comments})";
            PartInfo info = new PartInfo
               {
               Name = name,
               OrderID = String.Empty,
               PartData = null,
               Grain = "-",
               Height = 0,
               Width = 0,
               Modified = assy.TSModified.TSToDT().XL(),
               RM = "-",
               State = assy.StateID.XL(),
               Thickness = 0,
               Tag = assy.Title,
               PartOrder = String.Empty,
               AssyData = assy
               };
            lst.Add( info );

            var bomParts = DB.Fetch<Part>( DB.QueryCol<Id>("SELECT ItemID FROM BOMItems WHERE ParentID={0}", assy.ID) );
            var boms = DB.Fetch<BOMItem>("ParentID={0}", assy.ID).ToList();
            foreach( var bomprt in bomParts ) {
               // The quantity comes from the first BOM item of this assembly that refers to this
               // part.
               var bomQtys = boms.FirstOrDefault( x => x.ItemID == bomprt.ID ).Qty;

               PartInfo pi = new PartInfo
                  {
                  Name = bomprt.Name,
                  OrderID = String.Empty,
                  PartData = bomprt,
                  Grain = bomprt.Grain.XL(),
                  Height = bomprt.Size2D.Y.ToUnit( UIDecimals ),
                  Width = bomprt.Size2D.X.ToUnit( UIDecimals ),
                  Modified = bomprt.TSModified.TSToDT().XL(),
                  RM = bomprt.RM ?? "-",
                  State = bomprt.StateID.XL(),
                  Thickness = bomprt.Thickness.ToUnit( UIDecimals ),
                  Tag = assy.Title,
                  PartOrder = string.Empty,
                  Qty = bomQtys // qty of this part used in this assy
                  };
               lst.Add( pi );
               }
            }
         mPartList = lst;
         }

      /// <summary>
      /// Handles Click events bubbling up from the list view: the header check box picks or unpicks
      /// rows, and a column header click sorts by that column.
      /// </summary>
      void OnListviewColumnClick(object sender, RoutedEventArgs e) {
         if( e.OriginalSource is CheckBox chk_box && (string)chk_box.Tag == "pick" ) {
            if( chk_box.IsChecked == true )
               mPartsListView.ItemsSource.OfType<PartInfo>().ForEach( x => x.IsPicked = true );
            else mPartsListView.ItemsSource.OfType<PartInfo>().ForEach( x => x.IsPicked = false );
            }
         else {
            if( e.OriginalSource is not GridViewColumnHeader column ||
               column.Column is not GridCol cell ) return;

            // The arrow is removed from the previously sorted header before a new one is placed.
            if( mGVSortColumn != null )
               AdornerLayer.GetAdornerLayer( mGVSortColumn )?.Remove( mSortAdorner );
            mPartsListView.Items.SortDescriptions.Clear();

            ListSortDirection dir = ListSortDirection.Ascending;

            // Clicking the same header again flips the direction, so clicks go ascending,
            // descending, ascending; a different header always starts ascending.
            if( mGVSortColumn == column && mSortAdorner.Direction == dir )
               dir = ListSortDirection.Descending;

            // This also records the clicked header as the current sort column.
            mSortAdorner = new(mGVSortColumn = column, dir);
            AdornerLayer.GetAdornerLayer( mGVSortColumn ).Add( mSortAdorner );
            // Sorting uses the column's enum name as the property, so a Width header sorts on
            // PartInfo.Width.
            mPartsListView.Items.SortDescriptions.Add( new( cell.Col.ToString(), dir ) );
            }
         // Handled stops the click from bubbling further up.
         e.Handled = true;
         }

      /// <summary>
      /// A column bound to the PartInfo property named by its ECol, with a translated header.
      /// </summary>
      class GridCol : GridViewColumn  {
         public ECol Col { get; private set; }

         public GridCol(ECol col) {
            Col = col;
            Header = XLator.XL( col );
            DisplayMemberBinding = new Binding( col.ToString() );

            // Qty and Thickness get a fixed width of 50; NaN lets the other columns size to their
            // content.
            Width = col switch {
               ECol.Qty or ECol.Thickness => 50f,
               _ => double.NaN,
               };
            }
         }
      }
   }
