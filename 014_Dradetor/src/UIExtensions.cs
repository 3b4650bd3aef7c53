/*
 * Extension methods that set up WPF controls in code. They build filter tooltips from filter
 * choices, render choice icons from several source kinds, fill a work-queue control from an item
 * status and lay out text rows on a canvas. They also install item panels, container styles and
 * tree-node templates parsed from XAML strings. The list helpers set grouping and sorting on the
 * list's default collection view. Tool state icons are loaded into a static table on the first
 * request and then indexed by tool and state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dradetor.Controls;

using Theme = Dradetor.Theme;
using static Dradetor.XLator;
using AuMath;

namespace Dradetor {
   //=====================================================================================================================
   //
   public static class UIExtensions {
      //-----------------------------------------------------------------------------------------------------------------
      // Select tools use this to preload icons
      // It's a waste to read tool icons from .res every time since there's a ton of them
      private static readonly Dictionary<ETech, int> sIconID = Dict.Create(ETechExt.ToolEnums, i => i);
      /// <summary>
      /// This grid is filled on first use by GetBitmap, with one row per tool and one column per
      /// state.
      /// </summary>
      private static BitmapSource[,] sStateIcons { get; set; }
      /// <summary>
      /// The order of this array decides which tool's icons go in each row of sStateIcons.
      /// </summary>
      private static readonly ETech[] sTechs  = ETechExt.ToolEnums.ToArray();
      /// <summary>
      /// These are the file-name suffixes per state. The first state gets "_" plus its name, and
      /// every later state also gets "_s". For example, a second value X becomes "_X_s".
      /// </summary>
      private static readonly string[] sStates = Enum.GetValues(typeof(St)).Cast<St>().Select((x,i) => "_" + x.ToString()
                                                                         + (i > 0 ? "_s" : "")).ToArray();

      //--------------------------------------------------------------------------------------------------------------
      public static FrameworkElement MakeTip(this Filter filter) {
         // The choices are put into a list so they can be counted and filtered below.
         var items = filter.Choices.ToList();

         FrameworkElement retval = null;

         if (!items.IsBlank()) {
            // Only the first choice decides whether icons are shown. With icons the choices go in
            // a wrap panel up to 400 wide, and without them in a vertical stack.
            bool hasIcons = items.First().Icon != null;
            var spanel    = new StackPanel().SetMargin(8);
            retval        = spanel;

            // For the tooling-status column, a state panel built from all choices comes first.
            // After it, only choices tagged IncludeValue are listed.
            if (filter.ColumnName == "Parts.ToolingStatus") {
               var panel = PXFilterPopup.StatePanel.MakeTip(items).SetMargin(-4, 4);
               spanel.Add(panel);

               items = items.Where(x => x.Tag == EChoice.IncludeValue).ToList();
            }

            string header =  filter.Column.XL();

            // The count suffix uses square brackets when MatchAll is set and parentheses
            // otherwise. For example, 3 choices with MatchAll give "Header [3]". A single choice
            // gets no suffix.
            if (items.Count > 1) { header += filter.MatchAll ? $" [{items.Count}]" : $" ({items.Count})"; }

            // The header is inserted at index 0 so it sits above any state panel added earlier.
            // The asterisks make Markdown render it in italics.
            spanel.Children.Insert(0, Markdown.Render("*" + header + "*").SetMargin(-6, -6, 0, 0));

            Panel choicePanel = hasIcons ? (Panel) new WrapPanel { MaxWidth = 400 }
                                         : (Panel) new StackPanel();
            
            spanel.Add(choicePanel);

            // User edited
            var uselected = filter.Choices.FirstOrDefault(x => x.IsUserEdited());

            // The user-edited choice is looked up in the full Choices, not the filtered list. It
            // is shown first, as text only.
            if (uselected != null) {
                choicePanel.Children.Add(Markdown.Render(uselected.Tooltip));
            }

            foreach (var item in items) {
               var textElem = Markdown.Render(item.Tooltip);

               if (hasIcons == false) {
                  choicePanel.Children.Add(textElem);
                  continue;
               }

               // Each icon is stacked above its tooltip text in its own small panel.
               var panel = new StackPanel().SetMargin(6).Set(VerticalAlignment.Center)
                           .Add(item.RenderIcon()?.SetMargin(0, 2, 2, 4))
                           .Add(textElem);

               choicePanel.Children.Add(panel);
            }
         }
         else {
            // When there are no choices, the filter's own string form is rendered instead.
            retval = Markdown.Render($"{filter}");
         }

         return retval;
      }

      /// <summary>
      /// The icon's runtime type picks the renderer. A Geometry becomes a ToolDrawing, and a
      /// BitmapSource is used as it is. A string is loaded as an image path, and a byte array is
      /// decoded from a stream. Any other value, including null, yields null. Highlighting sets
      /// IsHighlighted on drawings and the selection colour behind bitmaps.
      /// </summary>
      public static FrameworkElement RenderIcon(this Filter.Choice item, bool iHighlight = false) {
         FrameworkElement iconElem = null;

         if (item.Icon is Geometry geo) { 
            var tool = new ToolDrawing(geo);
            if (iHighlight) { tool.IsHighlighted = true; }
            iconElem = tool;
         }
         else if (item.Icon is BitmapSource bitmap) {
            iconElem = bitmap.ToIcon(iHighlight ? Theme.SelectionColor : Color32.Transparent, (int) item.IconSize.Width);
         }
         else if (item.Icon is string uri) {
            iconElem = UI.GetDradetorImage(uri).ToIcon(iHighlight ? Theme.SelectionColor : Color32.Transparent, (int) item.IconSize.Width);
         }
         else if (item.Icon is byte[] bytes) {
            iconElem = UI.LoadBitmapFromStream(new MemoryStream(bytes)).ToIcon(iHighlight ? Theme.SelectionColor : Color32.Transparent, (int) item.IconSize.Width);
         }

         if (iconElem != null) { 
            // The size is set explicitly for every kind, so IconSize decides the final box even
            // for bitmaps.
            iconElem.Width  = item.IconSize.Width;
            iconElem.Height = item.IconSize.Height;
            iconElem.SetMargin(0, 2, 8, 2);
         }

         return iconElem;
      }

      public static PXWorkQ SetStatus(this PXWorkQ q, ItemStatus status) {
         // Each queue is paired with its count from the status. The pairs are ordered by EQueue
         // value, so the data follows enum order whatever the order of this list.
         var pairs = (new [] { 
                        (EQueue.Error,    status.Error),
                        (EQueue.Planned,  status.ActualTodo),
                        (EQueue.Nested,   status.Nested),
                        (EQueue.NestError,status.NestError),
                        (EQueue.Nesting,  status.Nesting),
                        (EQueue.InCutQ,   status.InCutQ),
                        (EQueue.InBendQ,  status.InBendQ),
                        (EQueue.InMiscQ,  status.InMiscQ),
                        (EQueue.Processing,status.Processing),
                        (EQueue.Completed,status.Completed),
                        (EQueue.Overshoot,status.Overshoot),
                        (EQueue.BendPlanned, status.ActualBendPlanned),
                        (EQueue.Cutting,  status.Cutting),
                        (EQueue.Bending,  status.Bending),
                        (EQueue.BadSheet, status.SheetError)
                     }).OrderBy(x => x.Item1);

         q.SetData(pairs.ToArray());
         q.SetData(pairs.ToArray());
         return q; 
      }

      /// <summary>
      /// Both overloads attach suggestions and return the same textbox for chaining. One takes
      /// suggestions from a column, the other from a search callback.
      /// </summary>
      public static T EnableSuggesion<T> (this T textbox, AuColumn column) where T : TextBox { PXSuggestion.Attach(textbox, column); return textbox; }
      public static T EnableSuggesion<T> (this T textbox, PXSuggestion.Callback fnSearch) where T : TextBox { PXSuggestion.Attach(textbox, fnSearch); return textbox; }

      //-----------------------------------------------------------------------------------------------------------------
      public static TextBlock AddRowText(this Canvas canv, string text, double x, ref double y, Theme.EFont font = default, object tooltip = null, Brush bg = null) {
         var tb    = UI.MakeTextBlock(text, font).SetPadding(1, 0);

         // A NaN width means the canvas has no fixed width. In that case the text is not limited,
         // trimmed or given a background.
         if (!double.IsNaN(canv.Width)) { 
            // The text may use the space from x to the canvas's right edge. For example, width 200
            // and x 50 give a maximum width of 150.
            tb.MaxWidth  = canv.Width - x;

            if (tooltip == null) {
               // When the measured text comes within 10 of the limit, the full text becomes the
               // tooltip because the ellipsis may cut it. For example, with a limit of 150, a
               // width of 145 is over 140, so it gets a tooltip.
               if (tb.Measure().Width > tb.MaxWidth - 10) {
                  tooltip = text;
               }
            }

            tb.TextWrapping  = TextWrapping.NoWrap;
            tb.TextTrimming  = TextTrimming.CharacterEllipsis;
            if (bg != null) { tb.Background = bg; }
         }

         if (tooltip != null)
            tb.SetTooltip(tooltip); 
         
         // y is passed by reference so AddRow can move it for the next row.
         canv.AddRow(tb, x, ref y);
         return tb;
      }

      public static void SetupPXTree(this TreeView tree) {
         // The tree's items come from the Children property of its DataContext.
         tree.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Children"));

         // IsExpanded, IsSelected and IsEnabled are bound two-way to the node, so the node and the
         // tree stay in step. The selected item is shown in semibold.
         tree.ItemContainerStyle = (Style) XamlReader.Parse(
@"<Style TargetType='{x:Type TreeViewItem}'
xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
xmlns:ui='clr-namespace:Dradetor.Controls;assembly=Dradetor.UI'>
   <Setter Property='IsExpanded' Value='{Binding IsExpanded, Mode=TwoWay}' />
   <Setter Property='IsSelected' Value='{Binding IsSelected, Mode=TwoWay}' />
   <Setter Property='IsEnabled' Value='{Binding IsEnabled, Mode=TwoWay}' />
   <Setter Property='FontWeight' Value='Normal' />
   <Setter Property='Background' Value='{Binding Background, Mode=OneWay}' />
   <Setter Property='ui:TreeItemBehavior.ViewOnSelected' Value='True' />
   <Setter Property='ui:TreeItemBehavior.DoubleClickCommand' Value='{Binding DoubleClickCmd}' />

   <Style.Triggers>
      <Trigger Property='IsSelected' Value='True'>
         <Setter Property='FontWeight' Value='SemiBold' />
      </Trigger>
   </Style.Triggers>
</Style>");
      }

      /// <summary>
      /// This registers a template keyed by the node type, so WPF picks it for every item of that
      /// type in this tree.
      /// </summary>
      public static void RegisterNode<TNode>(this TreeView tree) where TNode : ITreeNode {
         RegisterNode(tree, typeof(TNode));
      }

      private static void RegisterNode(this TreeView tree, Type tNode) {
         // For a nested type, FullName joins outer and inner names with '+'. Removing the
         // namespace leaves, for example, "Outer+Inner", which the XAML type reference uses.
         string typeName = tNode.IsNested ? tNode.FullName.Replace(tNode.Namespace + ".", "") : tNode.Name;
         // The doubled braces escape the interpolated string. The checkbox binds IsPicked and is
         // shown only when CanPick is true. Label, Description and Tip are rendered through
         // Markdown.Converter, and the description is hidden by strConvert.
         var template    = (HierarchicalDataTemplate) XamlReader.Parse(
      $@"<HierarchicalDataTemplate 
xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' 
xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' 
xmlns:ui='clr-namespace:Dradetor;assembly=Dradetor.UI'
xmlns:core='clr-namespace:Dradetor;assembly=Dradetor.Core'
xmlns:px='clr-namespace:{tNode.Namespace};assembly={tNode.Assembly.GetName().Name}'
DataType='{{x:Type px:{typeName}}}' ItemsSource='{{Binding Children}}'>
   <HierarchicalDataTemplate.Resources>
      <BooleanToVisibilityConverter x:Key='boolConvert'/>
      <ui:StrToVisibilityConverter x:Key='strConvert'/>
   </HierarchicalDataTemplate.Resources>
   <StackPanel Orientation='Horizontal' ToolTip='{{Binding Path=Tip, Converter={{x:Static ui:Markdown.Converter}}}}'>
      <CheckBox Focusable='False' IsChecked='{{Binding Path=IsPicked}}' 
                Margin='1,1,5,1' VerticalAlignment='Center' Visibility='{{Binding Path=CanPick, Converter={{StaticResource boolConvert}}}}'/>
      <StackPanel Margin='0,0,5,0'>
         <ContentPresenter Content='{{Binding Path=Label, Converter={{x:Static ui:Markdown.Converter}}}}' VerticalAlignment='Center'/>
         <ContentPresenter VerticalAlignment='Center' Content='{{Binding Path=Description, 
                           Converter={{x:Static ui:Markdown.Converter}}, ConverterParameter=Small}}'
                           Visibility='{{Binding Path=Description, Converter={{StaticResource strConvert}}}}' Margin='1,-4,0,1'/>
      </StackPanel>
   </StackPanel>
</HierarchicalDataTemplate>");

         // The key is the type's DataTemplateKey, so registering the same node type twice on one
         // tree makes Add throw.
         tree.Resources.Add(template.DataTemplateKey, template);
      }

      //-----------------------------------------------------------------------------------------------------------------
      public static TList SetVWrapPanel<TList>(this TList list, double itemwidth, double itemheight) where TList : System.Windows.Controls.ItemsControl {
         // The item width and height fill {0} and {1}. The panel width follows the enclosing
         // ScrollContentPresenter, so the items rewrap when the list is resized.
         list.ItemsPanel = (ItemsPanelTemplate) XamlReader.Parse(StringExtensions.Fmt(
                        @"<ItemsPanelTemplate 
xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' 
xmlns:ui='clr-namespace:Dradetor.Controls;assembly=Dradetor.UI'> 
   <ui:VWrapPanel Width='{{Binding Path = (FrameworkElement.ActualWidth), RelativeSource = {{RelativeSource AncestorType = ScrollContentPresenter}}}}' 
      ItemWidth='{0}' ItemHeight='{1}'/> 
</ItemsPanelTemplate>", itemwidth, itemheight)
         );

         return list;
      }

      public static TList SetVStackPanel<TList>(this TList list) where TList : System.Windows.Controls.ItemsControl {
         // The panel is a virtualizing stack, with its width bound the same way so items fill the
         // visible width.
         list.ItemsPanel = (ItemsPanelTemplate) XamlReader.Parse(
                        @"<ItemsPanelTemplate 
xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'> 
   <VirtualizingStackPanel Width='{Binding Path = (FrameworkElement.ActualWidth), RelativeSource = {RelativeSource AncestorType = ScrollContentPresenter}}' /> 
</ItemsPanelTemplate>"
         );

         return list;
      }

      public static TList SetWrapPanel<TList>(this TList list) where TList : System.Windows.Controls.ItemsControl {
         // This is a plain WrapPanel, with its width likewise tied to the ScrollContentPresenter.
         list.ItemsPanel = (ItemsPanelTemplate) XamlReader.Parse(
                        $@"<ItemsPanelTemplate 
xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' 
xmlns:ui='clr-namespace:Dradetor.Controls;assembly=Dradetor.UI'> 
   <WrapPanel Width='{{Binding Path = (FrameworkElement.ActualWidth), RelativeSource = {{RelativeSource AncestorType = ScrollContentPresenter}}}}' /> 
</ItemsPanelTemplate>"
         );

         return list;
      }

      //-----------------------------------------------------------------------------------------------------------------
      /// <summary>Makes it so that ListBox items won't be selectable - selection will pass through item to list box</summary>
      public static TList TurnOffSelection<TList>(this TList list) where TList : ListBox {
         // The item template holds only a ContentPresenter, so no selection highlight or focus
         // visuals are drawn.
         list.ItemContainerStyle = (Style) XamlReader.Parse(
@"<Style TargetType='{x:Type ListBoxItem}'
xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
   <Setter Property='Focusable' Value='False'/>
   <Setter Property='HorizontalContentAlignment' Value='Stretch'/>
   <Setter Property='Padding' Value='0,0,0,0'/>
   <Setter Property='Template'>
      <Setter.Value>
         <ControlTemplate TargetType='{x:Type ListBoxItem}'>
            <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' 
               VerticalAlignment='{TemplateBinding VerticalContentAlignment}'
               SnapsToDevicePixels='{TemplateBinding SnapsToDevicePixels}'/>
         </ControlTemplate>
      </Setter.Value>
   </Setter>
</Style>"
         );

         list.Focusable = false;

         return list;
      }

      public static TList GroupBy<TList>(this TList list, string prop) where TList : ListBox {
         // Each group is drawn as an expanded PXGroupItem. Its label is bound to the group Name
         // and its count to ItemCount, and an ItemsPresenter hosts the group's items.
         GroupStyle MakeGroupStyle() {
            var templateFactory = new FrameworkElementFactory(typeof(PXGroupItem));
            templateFactory.SetValue(PXGroupItem.IsExpandedProperty, true);
            templateFactory.SetBinding(PXGroupItem.LabelProperty, new Binding("Name"));
            templateFactory.SetBinding(PXGroupItem.CountProperty, new Binding("ItemCount"));
            templateFactory.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));

            var containerStyle = new Style(typeof(GroupItem));
            containerStyle.Setters.Add(new Setter {
               Property = Control.TemplateProperty,
               Value    = new ControlTemplate(typeof(GroupItem)) { VisualTree = templateFactory }
            });

            return new GroupStyle { ContainerStyle = containerStyle };
         }

         // The group style is added only once, so repeated calls change only the group
         // descriptions.
         if (list.GroupStyle.Count == 0)
            list.GroupStyle.Add(MakeGroupStyle());

         var view = CollectionViewSource.GetDefaultView(list.Items);
         if (view != null) {
            view.GroupDescriptions.Clear();
            // A blank property leaves the descriptions empty, which removes grouping.
            if (!prop.IsBlank())
               view.GroupDescriptions.Add(new PropertyGroupDescription(prop));
         }

         return list;
      }

      /// <summary>
      /// SortBy replaces every sort key, and ThenBy appends one. For example,
      /// SortBy("Name").ThenBy("Date") sorts by Name and then by Date.
      /// </summary>
      public static TList SortBy<TList>(this TList list, string prop, bool asc = true) where TList : ListBox {
         var view = CollectionViewSource.GetDefaultView(list.Items);
         if (view == null) { return list; }

         view.SortDescriptions.Clear();
         view.SortDescriptions.Add(new SortDescription(prop, asc ? ListSortDirection.Ascending 
                                                                 : ListSortDirection.Descending)  );

         return list;
      }

      public static TList ThenBy<TList>(this TList list, string prop, bool asc = true) where TList : ListBox {
         var view = CollectionViewSource.GetDefaultView(list.Items);
         if (view == null) { return list; }
         // A property that is already a sort key is not added again, so ThenBy("Name") after
         // SortBy("Name") does nothing.
         if (view.SortDescriptions.Any(x => x.PropertyName == prop)) { return list; }

         view.SortDescriptions.Add(new SortDescription(prop, asc ? ListSortDirection.Ascending 
                                                                 : ListSortDirection.Descending)  );

         return list;
      }

      public static BitmapSource GetBitmap(this ETech tech, St st) {
         var tools  = sTechs.Select(x => x.ToString().ToLower()).ToArray();

         // The first call loads 16 images, for the first four tools and four states, from paths of
         // the form icons/state/{lowercase tool}{suffix}.png.
         if (sStateIcons.IsNull()) { 
            sStateIcons = new BitmapSource[4,4];

            for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++) { 
               sStateIcons[r,c] = UI.GetDradetorImage($"icons/state/{tools[r]}{sStates[c]}.png");
            }
         }

         // The row comes from the tool's entry in sIconID and the column from the state's integer
         // value.
         return sStateIcons[sIconID[tech], (int) st];
      }
   }
}
