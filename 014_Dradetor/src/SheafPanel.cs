/*
 * Builds a settings editor for a Sheaf object graph: a tree of the nested Sheaf properties on the
 * left and, for the selected node, a column of editor controls generated by reflection from
 * properties whose names parse as SH values. The constructor builds the tree through AddSubTree,
 * OnLoaded picks the first page (or flattens every page into one), and a tree selection runs
 * FillContents, which dispatches each property through MakeControl to a Make* builder and adds
 * buttons for command methods. Every control writes back through SetValue, which sets the property
 * at once, keeps the pre-edit value in mChangeSet so Modified and ChangeSet reflect net changes,
 * fills DBEvents and notifies a listening filter. FillContents sets mCtlWidth and mHalfCtlWidth
 * before any builder runs, because the builders read them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Reflection;
using System;
using Dradetor.Controls;

namespace Dradetor;
/// <summary>
/// A Border whose only child is a DockPanel holding the bottom button strip, the sheaf tree and the
/// scrolling content column.
/// </summary>
public class SheafPanel : Border
{
   /// <summary>
   /// Key into sStartPages, so panels created with the same caption reopen at the sheaf type
   /// selected last time.
   /// </summary>
   private readonly int                         mCaptionKey;
   /// <summary>
   /// Maps each edited SH to the value its property held before the first edit; SetValue removes
   /// the entry when the value returns to that original.
   /// </summary>
   private Dictionary<SH, object>               mChangeSet = new();

   /// <summary>
   /// Filled by AddSubTree for non-Sheaf properties of sheaf types carrying DBEventAttribute; keyed
   /// only by SH, so a later sheaf with the same property name overwrites an earlier entry.
   /// </summary>
   private Dictionary<SH, Dradetor.Net.DBEventAttribute> mEvented = new();

   // When mChangeSet gets modified, we also modify this.
   public Dictionary<SH, Dradetor.Net.EventData>         DBEvents = new();

   private Sheaf mSheaf;

   /// <summary>
   /// Decides which SH keys get controls; falls back to the root sheaf's Site. When null, every
   /// mapped property is shown. If it also implements ISheafEditListener, SetValue reports each
   /// change to it.
   /// </summary>
   ISheafEditFilter mFilter;

   /// <summary>
   /// mcyRow is the rounded height of one UI10 text line and sizes checkboxes and colour swatches;
   /// mCtlWidth is the widest desired control width on the current page and mHalfCtlWidth the width
   /// of each half of a paired spinner.
   /// </summary>
   private int mcyRow, mCtlWidth, mHalfCtlWidth;

   private const int
      sRowGap = 5,
      sColGap = 6;

   DockPanel mPanel;
   Border    mBottomBtnsBorder = new()
      {
         BorderThickness = Geo.Thk(0, 1, 0, 0),
         Visibility = Visibility.Collapsed,
         SnapsToDevicePixels = true,
         Margin = Geo.Thk(-6, 3, -6, 3),
      };
   StackPanel  mBottomBtns = new()
      {
         Orientation = Orientation.Horizontal, 
         Margin = Geo.Thk(6, 9, 6, 0), 
      };
   TreeView    mTree = new()
      {
         MinWidth = 100, 
         BorderThickness = Geo.Thk(0), 
         Margin = Geo.Thk(6, 0, 0, 0),
         Background = Brushes.Transparent
      };
   ScrollViewer mScroller = new()
      {
         HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, 
         VerticalScrollBarVisibility = ScrollBarVisibility.Auto, 
         MinWidth = 200, 
         Margin = Geo.Thk(12, 0, 6, 0),
         Focusable = false,
      };
   /// <summary>
   /// Vertical stack that every Make* builder appends to; MakeGroupHeader reads its child count and
   /// MakeDatabaseEditor takes its last child, so builders must append exactly one element.
   /// </summary>
   StackPanel   mContent   = new()
      {
         Margin = Geo.Thk(12, 0, 0, 0),
      };

   public SheafPanel(Sheaf sheaf, int caption, Dradetor.ISheafEditFilter filter=null)
   {
      mCaptionKey = caption;
      Child = mPanel = new();

      mSheaf = sheaf;
      if (filter==null)
         mFilter = sheaf.Site as ISheafEditFilter;
      else
         mFilter = filter;

      // Rounds the measured height to the nearest pixel: 13.4 + .5 = 13.9 truncates to 13, while
      // 13.6 + .5 = 14.1 gives 14.
      mcyRow = (int)((UI.MakeTextBlock("Ay", Theme.EFont.UI10).Measure(false).Height)+.5);

      mBottomBtnsBorder.Child = mBottomBtns;
      // Docking order matters: the bottom strip is docked first so it spans the full width under
      // both the tree and the scroller.
      mPanel.Add(mBottomBtnsBorder, Dock.Bottom);

      mPanel.Add(mTree, Dock.Left);
      mScroller.Content = mContent;
      mPanel.Add(mScroller, Dock.Top);

      // An empty path and a null parent make the root sheaf a top-level tree item.
      AddSubTree(mSheaf, XLator.XL(sheaf.GetType()), "", null);
      mTree.SelectedItemChanged += OnSelectedItemChanged;
      // The first selection waits for Loaded so that FlattenContents and StartAt, which are set
      // after construction, are already known.
      Loaded += OnLoaded;
   }

   public bool FlattenContents { get; set; }

   private void OnLoaded(object sender, RoutedEventArgs e)
   {
      Type type;
      // A page remembered for this caption takes precedence over StartAt.
      if (!sStartPages.TryGetValue(mCaptionKey, out type))
         type = StartAt;

      var treeItems = mTree.EnumItems().ToList();

      // In flattened mode every sheaf in the tree is rendered one after another into mContent, and
      // mCtlWidth is recomputed per sheaf.
      if (FlattenContents)
      {
         mContent.Children.Clear();
         mTree.Visibility = Visibility.Collapsed;
         foreach (var treeItem in treeItems)
            if (treeItem.Tag is Sheaf iSheaf)
               FillContents(iSheaf);
         mScroller.Margin = Geo.Thk(0, 0, 0, 10);
      }
      else if (treeItems.Count==1)
      {
         // Selecting the only item fires OnSelectedItemChanged, which fills the content, so a lone
         // page needs no visible tree.
         treeItems[0].IsSelected = true;
         mTree.Visibility = Visibility.Collapsed;
         mScroller.Margin = Geo.Thk(0, 0, 0, 10);
      }
      else if (type != null)
      {
         // Selects the first tree item whose type matches exactly; a subclass does not match, and
         // with no match the content stays empty.
         foreach (var treeItem in treeItems)
            if (treeItem.Tag is Sheaf iSheaf && iSheaf.GetType() == type)
            {
               treeItem.IsSelected = true;
               break;
            }
      }
   }
      
   public IEnumerable<SH> ChangeSet
   { get { return mChangeSet.Keys; } }

   public bool Modified
   { get { return mChangeSet.Count>0; } }

   public Type StartAt { get; set; }
      
   /// <summary>
   /// Static, so it is shared by every panel instance for the life of the process.
   /// </summary>
   private static Dictionary<int, Type> sStartPages = new();

   private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
   {
      var    treeItem = mTree.SelectedItem as TreeViewItem;
      Sheaf  sheaf;
      if (treeItem==null)
         return;
      
      sheaf = treeItem.Tag as Sheaf;
      if (sheaf==null)
         return;

      // Remember this in case we construct another instance later.
      sStartPages[mCaptionKey] = sheaf.GetType();

      // Construct the controls for the sheaf members.
      mContent.Children.Clear();
      FillContents(sheaf);

   }

   /// <summary>
   /// Builds one page: collects displayable properties with their group headers, sizes the controls
   /// to the widest one, creates them in order, then adds a row of command buttons.
   /// </summary>
   void FillContents(Sheaf sheaf)
   {
      // Each entry is (property, key, makeControl); makeControl is false for an entry that only
      // contributes a group header.
      var columns = new List<(PropertyInfo, SH, bool)>();
      PropertyInfo curGroup = null;
      ISheafEditFilter filter = mFilter;

      // Gather up all the items to add.
      foreach (var pi in sheaf.GetType().GetProperties())
      {
         var  propType = pi.PropertyType;
         SH   sh;
         if (typeof(Sheaf).IsAssignableFrom(propType))
            continue;
         if (pi.HasAttribute<SkipAttribute>(true))
            continue;
         if ( !PropToSH(pi, out sh) )
            continue;
         // A property with GroupNomAttribute becomes the pending group leader even when it is
         // filtered out, so its header still appears above the group's first visible member.
         if (pi.GetCustomAttribute<GroupNomAttribute>()!=null)
            curGroup = pi;
         // Example: leader A is filtered out and B is valid, giving (A,B,false) then (B,B,true),
         // that is A's header and then B's control. If A is valid, curGroup equals pi and only
         // (A,A,true) is added. A header whose group has no valid member before the next leader is
         // dropped.
         if (filter==null || filter.IsSHValid(sh))
         {
            // Show a group if it has something other than its leader in it.
            if (curGroup != null && curGroup!=pi)
               columns.Add((curGroup, sh, false));
            columns.Add((pi, sh, true));
            curGroup = null;
         }  
      }

      if (columns.Count==0)
         return;

      // Determine column width.
      mCtlWidth  = columns.Select(a => GetDesiredCtlWidth(a.Item1)).Max();
      mHalfCtlWidth = (mCtlWidth/2)-3;

      // Create the columns.
      for (int i=0; i<columns.Count; i++)
      { var columm = columns[i];
         // Called for every entry, but it only emits a header for properties that carry
         // GroupNomAttribute.
         MakeGroupHeader(columm.Item1);
         if (columm.Item3)
            MakeControl(sheaf, columm.Item1, columm.Item2);
      }

      List<Button> buttons = new();
      foreach (var mi in sheaf.GetType().GetMethods())
      {
         // Command methods must return bool, take exactly one bool, carry CommandAttribute and not
         // carry SkipAttribute; each is bound to this sheaf instance as a Func<bool,bool> behind a
         // RelayCommand.
         if (mi.ReturnType != typeof(bool) || mi.HasAttribute<SkipAttribute>(true))
            continue;
         var cmdAtt = mi.GetCustomAttribute<CommandAttribute>();
         if (cmdAtt==null)
            continue;
         var methParams = mi.GetParameters();
         if (methParams.Length!=1 || methParams[0].ParameterType!=typeof(bool))
            continue;
         var button = UI.MakeButton(cmdAtt.Name, false).Set(HorizontalAlignment.Left).SetMargin(0, 0, 5, 0).SetMinWidth(80);
         Func<bool, bool> del = (Func<bool, bool>)mi.CreateDelegate(typeof(Func<bool, bool>), sheaf);
         button.Command = new RelayCommand(del);
         buttons.Add(button);
      }
      // All command buttons go in one row after the property controls.
      if (buttons.Count>0)
      {
         var cmdPanel = new StackPanel{ Orientation = Orientation.Horizontal }.SetMargin(0,6,0,0).Set(HorizontalAlignment.Left);
         buttons.ForEach(btn => cmdPanel.Add(btn));
         mContent.Add(cmdPanel);
      }
   }

   /// <summary>
   /// A property takes part only if its name exactly matches an SH member name; all other
   /// properties get no control and no event tracking.
   /// </summary>
   bool PropToSH(PropertyInfo pi, out SH key)
      => Enum.TryParse(pi.Name, out key);

   /// <summary>
   /// Adds a tree node for the sheaf and recurses into its Sheaf-typed public properties; a null
   /// sheaf, or a type that fails Vault.CheckPermissions, is dropped together with its whole
   /// subtree.
   /// </summary>
   void AddSubTree(Sheaf sheaf, string name, string path, TreeViewItem  parent)
   {
      if (sheaf==null)
         return;
      var type = sheaf.GetType();
      if (!Vault.CheckPermissions(type))
         return;

      var thisNode = new TreeViewItem{ Header = name, IsExpanded = true, Tag = sheaf };
      if (parent==null)
         mTree.Items.Add(thisNode);
      else
         parent.Items.Add(thisNode);

      var dba = type.GetCustomAttribute<Dradetor.Net.DBEventAttribute>();
      foreach (var pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
      {
         if ( typeof(Sheaf).IsAssignableFrom(pi.PropertyType) && !pi.HasAttribute<SkipAttribute>(true))
         {
            // Skip if there's a constraint we don't meet.
            var filter = (Sheaf)pi.GetValue(sheaf) as ISheafEditFilter;
            SH key;
            if ( filter!=null && PropToSH(pi, out key) && !filter.IsSHValid(key) )
               continue;
            AddSubTree((Sheaf)pi.GetValue(sheaf), XLator.XL(pi), path+"."+pi.Name, thisNode);
         }
         // Additional check so that we track changes to this sheaf
         // later on.
         else
         {
            SH sh;
            // Non-Sheaf properties of a type with DBEventAttribute are recorded so that SetValue
            // can queue a DBEvent when they change.
            if (dba!=null && PropToSH(pi, out sh))
               mEvented[sh]=dba;
         }
      }
   }
      
   /// <summary>
   /// Type names are tested first, so a String[] property with WideAttribute still gets 120 and not
   /// 180; other arrays get 120 before the attributes are checked.
   /// </summary>
   int GetDesiredCtlWidth(PropertyInfo pi)
   {
      switch (pi.PropertyType.Name)
      {
         case "Boolean":      return mcyRow;
         case "Size2":        return 140;
         case "Margin2":      return 140;
         case "FTolerance":   return 140;
         case "Color32":      return 60;
         case "String[]":     return 120;
      }

      if (pi.PropertyType.IsArray)
         return 120;

      if (pi.HasAttribute<WideAttribute>(true))
         return 180;
      if (pi.HasAttribute<PasswordAttribute>(true))
         return 180;

      return 100;
   }

   void MakeControl(Sheaf sheaf, PropertyInfo pi, SH key)
   {
      // Enums are dispatched before semantics, so an enum property always becomes a combo box
      // whatever its SemanticsAttribute says.
      if (pi.PropertyType.IsEnum)
      {
         MakeComboBox(sheaf, pi, key);
         return;
      }
      var   att = pi.GetCustomAttribute<SemanticsAttribute>();
      if (att!=null)
      {
         var attr = att.Value;
         switch (attr)
         {
            case ESemantics.MiscField:    MakeMiscFieldsPicker(sheaf, pi, key); return;
            // A Picklist semantic must be declared through DatabaseAttribute, otherwise this cast
            // throws InvalidCastException.
            case ESemantics.Picklist:     var picklist = (DatabaseAttribute)att; MakeDatabaseEditor(sheaf, pi, key, picklist.Kind); return;
            case ESemantics.FilePath:     MakeDatabaseEditor(sheaf, pi, key, 0); return;
            default: break;
         }
      }
      switch (pi.PropertyType.Name)
      {
         case "Boolean":      MakeCheckBox(sheaf, pi, key); break;
         case "Double":
         case "Single":
         case "Int16":
         case "Int32":        MakeSpinbox(sheaf, pi, key); break;
         case "String":       MakeTextBox(sheaf, pi, key); break;
         case "FTolerance":   MakeToleranceBox(sheaf, pi, key); break;
         case "Size2":        MakeSizeBox(sheaf, pi, key); break;
         case "Margin2":      MakeMarginBox(sheaf, pi, key); break;
         case "Color32":      MakeColorBox(sheaf, pi, key); break;
         // Any other type gets only a bold label with its key and no editor.
         default:             mContent.Add(UI.MakeTextBlock(key, Theme.EFont.UI10_Bold)); break;
      }
   }

   /// <summary>
   /// Edits a string[] as comma-separated text; every keystroke writes the cleaned list back, and a
   /// link opens a picker whose choice is merged into the text.
   /// </summary>
   void MakeMiscFieldsPicker(Sheaf sheaf, PropertyInfo pi, SH key)
   {

      var panel = new StackPanel{ Orientation = Orientation.Horizontal, Margin = Geo.Thk(0, 5, 0, 0) };
      var value   = pi.GetValue(sheaf);
      string values = "";
      if (value!=null)
         values  = ((string[])value).ToCSV();
      TextBox df  = new() {Text = values};
      df.Width  = this.mCtlWidth;
      df.Margin = Geo.Thk(0, 0, 6, 0);
      df.BorderThickness = Geo.Thk(1);
      df.BorderBrush = FBrush.CtrlBorder;
      df.Background  = FBrush.CtrlBgrd;
      df.ToolTip     = values;

      var edit = df;
      
      {
         edit.TextChanged += (s,e) => 
         { 
            var newList = edit.Text.SplitCSV().CleanupKeys();
            SetValue(sheaf, key, pi, newList);
            edit.ToolTip = edit.Text;
         };
      }

      TextBlock label = new TextBlock{Text = XLator.XL(key), VerticalAlignment = VerticalAlignment.Center};
      PXLink    link  = new(XLator.XL((Str)396)); link.Tag = edit;

      link.Click += (a,b) => 
         { 
            var str = MiscFieldPickerDlg.Pick();
            if (!str.IsBlank()) 
               edit.Text = string.Join(",", edit.Text.Split(',').SConcat(str).Distinct()).Trim(',');
         };
      var  links   = new TextBlock(link).SetMargin(6, 0).Set(VerticalAlignment.Center);

      mContent.Add(panel.Add(edit).Add(label).Add(links));
   }
      

   /// <summary>
   /// Builds a checkbox or text box through the usual builders, then removes the row they appended
   /// and re-adds it with a link whose click action depends on data and key.
   /// </summary>
   void MakeDatabaseEditor(Sheaf sheaf, PropertyInfo pi, SH key, EFactoryData data)
   {
      Control editor = null;
      if (pi.PropertyType.Name=="Boolean")
         MakeCheckBox(sheaf, pi, key);
      else
         editor = MakeTextBox(sheaf, pi, key);

      PXLink    link  = new(XLator.XL((Str)474)); link.Tag = data;

      link.Click += (a,b) =>
      {
         if (data == EFactoryData.ESplShapes)
         {
            if (PX.RunDialog(new EditSplShapesDlg()))
               SplShape.Save();
            else
               SplShape.Reload();
         }
         else if (data==EFactoryData.EModelAnalysisDirs)
         {
            // Only the ModelAnalysisDirs key opens the folder picker; the chosen folders are
            // written back as CSV through the text box, whose TextChanged performs the store.
            if (key==SH.ModelAnalysisDirs)
            {
               TextBox btb = editor as TextBox;
               MCAMFolderPickerDlg dlg = new((string[])pi.GetValue(sheaf));
               if (PX.RunDialog(dlg))
                  btb.Text = dlg.Dirs.CleanupKeys().ToCSV();
            }
         }
         else if (data == 0)
         {
            // Data 0 comes from the FilePath semantic; the chosen folders are joined with "|" into
            // the text box.
            var paths = (string[])pi.GetValue(sheaf);
            var att = pi.GetCustomAttribute<SemanticsAttribute>();
            if (att.Value == ESemantics.FilePath)
            {
               FolderPickerDlg dlg = new FolderPickerDlg(XLator.XL(((FilePathAttribute)att).Title), paths);
               if (PX.RunDialog(dlg))
               {
                  (editor as TextBox).Text = dlg.List.CleanupKeys().ToCSV("|");
               }
            }
         }
      };
      
      // Takes the row that MakeCheckBox or MakeTextBox just appended, the last child of mContent.
      var btns = mContent.Children[mContent.Children.Count-1] as FrameworkElement;
      mContent.Children.RemoveAt(mContent.Children.Count-1);
      // The wrapper takes the row's margin and the row's own margin is zeroed, so vertical spacing
      // is unchanged.
      var panel = new StackPanel{ Orientation = Orientation.Horizontal, Margin = btns.Margin };
      btns.SetMargin(0);
      TextBlock label = new TextBlock(link).SetMargin(6, 0).Set(VerticalAlignment.Center);
      mContent.Add(panel.Add(btns).Add(label));
   }

   void MakeCheckBox(Sheaf sheaf, PropertyInfo pi, SH key)
   {
      // The left margin of mCtlWidth-mcyRow lines the box up with the right edge of the other
      // controls: 140-14 gives 126.
      var cb = new PXCheckBox(XLator.XL(key), (bool)pi.GetValue(sheaf), mcyRow, 6).SetMargin(mCtlWidth-mcyRow, 5, 0, 0);

      cb.IsCheckedChanged += (s, e) => SetValue(sheaf, key, pi, cb.IsChecked);

      // Unlicensed features stay visible but disabled and grey, with a tooltip in place of the
      // usual one.
      if (!Lic.CheckFeature(key))
      {
         cb.IsEnabled = false;
         Paragraph.SetForeground(cb, FBrush.GrayText);
         cb.SetTooltip(XLator.XL((Str)452, (Str)454));
      }
      else
         cb.SetTooltip(XLator.XLTip(key));
      mContent.Add(cb);
   }

   void MakeColorBox(Sheaf sheaf, PropertyInfo pi, SH key)
   {
      var panel = new StackPanel{ Orientation = Orientation.Horizontal, Margin = Geo.Thk(0, 5, 0, 0) };
      var cv = (Color32)pi.GetValue(sheaf);
      Border btn = new()
         {
            Width = mCtlWidth,  Height = mcyRow, Margin = Geo.Thk(0, 0, 6, 0),
            CornerRadius = new CornerRadius(mcyRow/2),
            Background = cv.ToBrush(),
            BorderThickness = Geo.Thk(1), BorderBrush = FBrush.CtrlBorder,
         };
      // Reads the property again on each click instead of using cv, so the dialog opens at the
      // current value; a write happens only when the colour changed.
      btn.MouseDown += (s, e) =>
            {  var co = (Color32)pi.GetValue(sheaf);
               var cn = UI.ChooseColor(PX.MainWin, co);
               if (cn != co)
               {
                  SetValue(sheaf, key, pi, cn);
                  btn.Background = cn.ToBrush();
               }
            };

      var label = new TextBlock{ Text = XLator.XL(key) };
      label.VerticalAlignment = VerticalAlignment.Center;
      mContent.Add(panel.Add(btn).Add(label));
   }

   void MakeComboBox(Sheaf sheaf, PropertyInfo pi, SH key)
   {
      var panel = new StackPanel{ Orientation = Orientation.Horizontal, Margin = Geo.Thk(0, 5, 0, 0) };

      List<string>  items = new List<string>();
      var            values  = Enum.GetValues(pi.PropertyType);

      // Only licensed enum values are offered, in enum order.
      for (int i=0; i<values.GetElemCount(); i++)
      {  var value = (Enum)values.GetValue(i);
         if (Lic.CheckFeature(value))
         items.Add(XLator.XL(value));
      }

      var cb = new ComboBox{Width = mCtlWidth, ItemsSource = items, Margin = Geo.Thk(0, 0, 6, 0)}.SetPadding();
      // IndexOf gives -1 when the current value is unlicensed or untranslated, leaving nothing
      // selected; the index is set before the handler is attached, so no write happens at
      // construction.
      cb.SelectedIndex = items.IndexOf(XLator.XL(pi.GetValue(sheaf)));
      cb.SelectionChanged += (s, e) => 
           { 
            // Rebuilds the licensed list with the same filter and order, so the selected index
            // maps back to the enum value it was built from.
            var eValues = 
               Enum.GetValues(pi.PropertyType)
                  .OfType<Enum>()
                  .Where(x => Lic.CheckFeature(x))
                  .ToArray();

            SetValue(sheaf, key, pi, eValues[cb.SelectedIndex]);
           };
      var label = new TextBlock{ Text = XLator.XL(key) };
      label.VerticalAlignment = VerticalAlignment.Center;
      if (!Lic.CheckFeature(key))
      {
         cb.IsEnabled = false;
         Paragraph.SetForeground(label, FBrush.GrayText);
         cb.SetTooltip(XLator.XL((Str)452, (Str)454));
      }
      mContent.Add(panel.Add(cb).Add(label));
   }
      
   void MakeGroupHeader(PropertyInfo pi)
   {
      var groupName = pi.GetCustomAttribute<GroupNomAttribute>();
      if (groupName==null)
         return;
      // The first header on a page gets a 6-pixel top margin instead of 12.
      bool leader = mContent.Children.Count==0;
      var label = new TextBlock
         {
            Text = groupName.XL(), Margin = Geo.Thk(6,1,6,1),
            Foreground = FBrush.GroupDivText,
         };
      var cyHdr = label.Measure().Height;
      var divider = new Border{ Child=label, Background=FBrush.GroupDivBgrd, Height = cyHdr+3, Margin = Geo.Thk(0, leader?6:12, 12, 0)};
      mContent.Children.Add(divider);
   }

   void MakeMarginBox(Sheaf sheaf, PropertyInfo pi, SH key)
   {
      var panel = new StackPanel{ Orientation = Orientation.Horizontal, Margin = Geo.Thk(0, 6, 0, 2) };
      // RangeAttributes are used as [0] Left, [1] Bottom, [2] Right, [3] Top, padded to four by
      // repeating the last; with none all sides are unbounded with step 1. With two, Left uses the
      // first and the other three use the second.
      var ranges= pi.GetCustomAttributes<RangeAttribute>().ToList();
      while (ranges.Count < 4)
      {
         var lastOne = ranges.Count == 0 ? new RangeAttribute(double.MinValue, double.MaxValue, 1) : ranges.Last();
         ranges.Add(lastOne);
      }

      Margin2 value = (Margin2)pi.GetValue(sheaf);
      var grid = new Grid{ Margin = Geo.Thk(0, 0, 6, 0) };

      
      // Two columns by three rows: Top spans row 0, Left and Right share row 1, Bottom spans row
      // 2.
      for (int i=0;  i<2;  i++)
         grid.ColumnDefinitions.Add(new ColumnDefinition());
      for (int i=0;  i<3;  i++)
         grid.RowDefinitions.Add(new RowDefinition());

      var   semanticsAtt = 
               pi.GetCustomAttribute<SemanticsAttribute>();
      double       scale = UI.GetScale(semanticsAtt);

      PXSpinBox spin1 = 
            new PXSpinBox(value.Top, ranges[3].Min, ranges[3].Max, ranges[3].Step, scale)
               .SetWidth(mHalfCtlWidth).SetMargin(0, 0, 0, 2).Set(HorizontalAlignment.Center);
      spin1.SetColumnSpan(2);
      grid.Add(spin1, 0, 0);
      // Each side re-reads the whole Margin2, changes one field and writes it back, so edits to
      // the other sides are kept.
      spin1.ValueChanged += (s,e) => { Margin2 v = (Margin2)pi.GetValue(sheaf); v.Top   = (float)spin1.Value; SetValue(sheaf, key, pi, v); };

      
      PXSpinBox spin2 = 
            new PXSpinBox(value.Left, ranges[0].Min, ranges[0].Max, ranges[0].Step, scale)
               .SetWidth(mHalfCtlWidth).SetMargin(0, 0, 3, 0);
      grid.Add(spin2, 1, 0);
      spin2.ValueChanged += (s,e) => { Margin2 v = (Margin2)pi.GetValue(sheaf); v.Left  = (float)spin2.Value; SetValue(sheaf, key, pi, v); };

      PXSpinBox spin3 = 
            new PXSpinBox(value.Right, ranges[2].Min, ranges[2].Max, ranges[2].Step, scale)
               .SetWidth(mHalfCtlWidth);
      grid.Add(spin3, 1, 1);
      spin3.ValueChanged += (s,e) => { Margin2 v = (Margin2)pi.GetValue(sheaf); v.Right = (float)spin3.Value; SetValue(sheaf, key, pi, v); };

      PXSpinBox spin4 = 
            new PXSpinBox(value.Bottom, ranges[1].Min, ranges[1].Max, ranges[1].Step, scale)
               .SetWidth(mHalfCtlWidth).SetMargin(0, 2, 0, 0).Set(HorizontalAlignment.Center);
      spin4.SetColumnSpan(2);
      grid.Add(spin4, 2, 0);
      spin4.ValueChanged += (s,e) => { Margin2 v = (Margin2)pi.GetValue(sheaf); v.Bottom= (float)spin4.Value; SetValue(sheaf, key, pi, v); };

      var label = new TextBlock{ Text = XLator.XL(key) };
      label.VerticalAlignment = VerticalAlignment.Center;
      mContent.Add(panel.Add(grid).Add(label).Add(MakeUnitLabel(semanticsAtt as SemanticsAttribute)));
   }

   UIElement MakeUnitLabel(SemanticsAttribute attr)
   {
      // Properties without semantics get no unit legend.
      if (attr==null)
         return null;
      return new TextBlock()
         {  Text = UI.GetUnitLegend(attr), Foreground = FBrush.GrayText,
            VerticalAlignment = VerticalAlignment.Center, 
            Margin = Geo.Thk(8, 0, 0, 0),
         };
   }

   void MakeSizeBox(Sheaf sheaf, PropertyInfo pi, SH key)
   {
      Size2 cur   = (Size2)pi.GetValue(sheaf);
      // The first RangeAttribute bounds X; Y uses the second if present and otherwise keeps X's
      // bounds.
      var also    = pi.GetCustomAttributes<RangeAttribute>().ToArray();
      double  min = Double.MinValue, 
              max = Double.MaxValue, 
              step = 1.0;
      if (also.Length!=0)
      {
         min  = also[0].Min;
         max  = also[0].Max;
         step = also[0].Step;
      }

      var   semanticsAtt = 
               pi.GetCustomAttribute<SemanticsAttribute>();
      double       scale = UI.GetScale(semanticsAtt);

      PXSpinBox spin1 = 
            new PXSpinBox(cur.X, min, max, step, scale)
               .SetWidth(mHalfCtlWidth).SetMargin(0, 0, 3, 0);
      spin1.ValueChanged += (s, e) => { Size2 v = (Size2)pi.GetValue(sheaf); v.X = (float)spin1.Value; SetValue(sheaf, key, pi, v); };

      if (also.Length > 1)
      {
         min = also[1].Min;
         max = also[1].Max;
         step = also[1].Step;
      }

      PXSpinBox spin2 = 
            new PXSpinBox(cur.Y, min, max, step, scale)
               .SetWidth(mHalfCtlWidth).SetMargin(3, 0, 6, 0);
      spin2.ValueChanged += (s, e) => { Size2 v = (Size2)pi.GetValue(sheaf); v.Y = (float)spin2.Value; SetValue(sheaf, key, pi, v); };

      var label = new TextBlock{ Text = XLator.XL(key) };
      label.VerticalAlignment = VerticalAlignment.Center;
      mContent.Add(
         new StackPanel{ Orientation = Orientation.Horizontal, Margin = Geo.Thk(0, 5, 0, 0) }
            .Add(spin1).Add(spin2).Add(label).Add(MakeUnitLabel(semanticsAtt as SemanticsAttribute)));
   }

   void MakeSpinbox(Sheaf sheaf, PropertyInfo pi, SH key)
   {
      var panel = new StackPanel{ Orientation = Orientation.Horizontal, Margin = Geo.Thk(0, 5, 0, 0) };

      // All numeric types are edited as double; the change handler converts back to the property
      // type before SetValue. Decimals stay -1 without a DecimalAttribute.
      double  value = PX.Convert<double>(pi.GetValue(sheaf)),
              min = Double.MinValue, 
              max = Double.MaxValue, 
              step = 1.0;
      var     also= pi.GetCustomAttribute<RangeAttribute>();
      if (also!=null)
      {
         min  = also.Min;
         max  = also.Max;
         step = also.Step;
      }
      int decimals = -1;
      var decs = pi.GetCustomAttribute<DecimalAttribute>();
      if ( decs!=null )
         decimals = decs.Decimals;

      var   semanticsAtt = 
               pi.GetCustomAttribute<SemanticsAttribute>();
      double       scale = UI.GetScale(semanticsAtt);

      var sb = new PXSpinBox(value, min, max, step, scale, false, decimals)
                     .SetWidth(mCtlWidth).SetMargin(0, 0, 6, 0);
      sb.ValueChanged += (s, e) => SetValue(sheaf, key, pi, Converter.Convert(sb.Value, pi.PropertyType));
      var label = new TextBlock{ Text = XLator.XL(key) };
      label.VerticalAlignment = VerticalAlignment.Center;
      panel.Add(sb).Add(label).Add(MakeUnitLabel(semanticsAtt as SemanticsAttribute));

      // Unlicensed keys disable and grey the whole row: spinner, label and unit.
      if (!Lic.CheckFeature(key))
      {
         panel.IsEnabled = false;
         Paragraph.SetForeground(panel, FBrush.GrayText);
         panel.SetTooltip(XLator.XL((Str)452, (Str)454));
      }
      else
         panel.SetTooltip(XLator.XLTip(key));
      mContent.Add(panel);
   }

   void MakeToleranceBox(Sheaf sheaf, PropertyInfo pi, SH key)
   {
      var panel     = new StackPanel{ Orientation = Orientation.Horizontal, Margin = Geo.Thk(0, 5, 0, 0) };
      
      var tol = (FTolerance)pi.GetValue(sheaf);
      double  min = Double.MinValue, 
              max = Double.MaxValue, 
              step = 1.0;
      var     also= pi.GetCustomAttribute<RangeAttribute>();
      if (also!=null)
      {
         min  = also.Min;
         max  = also.Max;
         step = also.Step;
      }

      var   semanticsAtt = 
               pi.GetCustomAttribute<SemanticsAttribute>();
      double       scale = UI.GetScale(semanticsAtt);

      // The negative side is held to [min, 0] and the positive side to [0, max]: Range(-1, 1,
      // 0.01) gives -1..0 and 0..1.
      var   neg = 
            new PXSpinBox(tol.Neg, min, 0, step, scale)
               .SetWidth(mHalfCtlWidth).SetMargin(0, 0, 3, 0);
      neg.ValueChanged += (s, e) => { var v = (FTolerance)pi.GetValue(sheaf); v.Neg = (float)neg.Value; SetValue(sheaf, key, pi, v); };

      var pos = 
            new PXSpinBox(tol.Pos, 0, max, step, scale)
               .SetWidth(mHalfCtlWidth).SetMargin(0, 0, 6, 0);
      pos.ValueChanged += (s, e) => { var v = (FTolerance)pi.GetValue(sheaf); v.Pos = (float)pos.Value; SetValue(sheaf, key, pi, v); };

      var label = new TextBlock{ Text = XLator.XL(key) };
      label.VerticalAlignment = VerticalAlignment.Center;

      mContent.Add(panel.Add(neg).Add(pos).Add(label).Add(MakeUnitLabel(semanticsAtt as SemanticsAttribute)));
   }

   /// <summary>
   /// Builds a password box or text box and returns the editor so MakeDatabaseEditor can write to
   /// it. Passwords are shown decrypted and stored encrypted on every change; arrays are shown as
   /// CSV, or "|"-separated for folder FilePath properties.
   /// </summary>
   Control MakeTextBox(Sheaf sheaf, PropertyInfo pi, SH key)
   {
      var panel = new StackPanel{ Orientation = Orientation.Horizontal, Margin = Geo.Thk(0, 5, 0, 0) };

      var value    = pi.GetValue(sheaf);
      string sValue= "";
      if (value!=null)
         sValue    = value.ToString();

      Control editor = null;
      if (pi.HasAttribute<PasswordAttribute>(true))
      {
         var pb = new PasswordBox{ Password = sValue.Decrypt(), Width = mCtlWidth, Margin = Geo.Thk(0, 0, 6, 0), 
                                       BorderThickness = Geo.Thk(1), BorderBrush = FBrush.CtrlBorder, Background = FBrush.CtrlBgrd };
         pb.PasswordChanged += (s, e) => SetValue(sheaf, key, pi, pb.Password.Encrypt());
         editor = pb;
      }
      else
      { 
         var att     = pi.GetCustomAttribute<SemanticsAttribute>();
         var bif     = att as FilePathAttribute;

         if (pi.PropertyType.IsArray)
         {  if (value!=null)
            {  if (!bif.IsNull() && bif.IsFolder)
               sValue = ((System.Collections.IEnumerable)value).Cast<object>().ToCSV("|");
            else
               sValue = ((System.Collections.IEnumerable)value).Cast<object>().ToCSV();
            }
         }

            
         TextBox df  = new() {Text = sValue};
         df.Width  = this.mCtlWidth;
         df.Margin = Geo.Thk(0, 0, 6, 0);
         df.ToolTip= sValue;
         df.BorderThickness = Geo.Thk(1);
         df.BorderBrush = FBrush.CtrlBorder;
         df.Background  = FBrush.CtrlBgrd;
         var edit = df;

         edit.TextChanged += (s,e) => 
            { 
               // Non-array properties receive the raw string; arrays receive a cleaned string
               // array split with the same separator used for display.
               object csv = edit.Text;
               if (pi.PropertyType.IsArray)
               {
                  if (!bif.IsNull() && bif.IsFolder)
                  csv= edit.Text.Split("|").CleanupKeys();
               else
                  csv= edit.Text.SplitCSV().CleanupKeys();
               }
               SetValue(sheaf, key, pi, csv);
               edit.ToolTip = edit.Text;
            };
         editor = edit;
      }

      var label = new TextBlock{ Text = XLator.XL(key) };
      label.VerticalAlignment = VerticalAlignment.Center;
      mContent.Add(panel.Add(editor).Add(label));
      return editor;
   }

   /// <summary>
   /// Example: property 5, set 7 stores original 5 and writes 7; set 9 keeps the entry and writes
   /// 9; set 5 matches the original, so the entry and its DBEvents entry are removed and 5 is
   /// written. A first edit equal to the current value returns early without a write or a
   /// notification.
   /// </summary>
   void SetValue(Sheaf sheaf, SH sh, PropertyInfo pi, object value)
   {
      object curValue;
      if (mChangeSet.TryGetValue(sh, out curValue))
      {
         if (AreEqual(curValue, value))
         {
            mChangeSet.Remove(sh);
            DBEvents.Remove(sh);
         }
      }
      else
      {
         curValue = pi.GetValue(sheaf);
         if (AreEqual(curValue, value))
            return;
         mChangeSet[sh] = curValue;
      }
      pi.SetValue(sheaf, value);

      // Keep track if wants a notify on various situations.
      Dradetor.Net.DBEventAttribute dba;
      if (mEvented.TryGetValue(sh, out dba))
      {
         // Queues the table event and operation declared on the sheaf type for this key.
         DBEvents[sh] = new Dradetor.Net.EventData{Event = dba.Event, Op=dba.Op};
      }

      if (mFilter is ISheafEditListener listener)
         listener.OnSheafModified(sh);
   }

   /// <summary>
   /// Object.Equals covers nulls and plain values; other enumerables count as equal when their
   /// elements match in order, so two distinct string arrays with the same items are equal.
   /// </summary>
   static bool AreEqual (object objA, object objB)
   {
      if (Equals(objA, objB))
         return true;
      if (objA.IsEnumerable() && objB.IsEnumerable())
      {
         var a = ((System.Collections.IEnumerable)objA).Cast<object>();
         var b = ((System.Collections.IEnumerable)objB).Cast<object>();
         return a.SequenceEqual(b);
      }
      return false;
   }
}
