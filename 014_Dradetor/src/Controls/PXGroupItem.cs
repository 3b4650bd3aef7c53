/*
 * Stands in for a group item as a DockPanel with a header row docked on top and one content
 * element below. The header shows an expand icon, Label and Count, and is redrawn whenever one of
 * those properties changes. A left click anywhere toggles IsExpanded, and the content element's
 * Visibility is bound to IsExpanded, so it shows only while expanded. A child added to the panel
 * other than the header becomes Content, and setting Content adds the element as a child, so both
 * paths end the same way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Dradetor.Controls
{
    /// <summary>
    /// Replacement for GroupItem
    /// </summary>
    public class PXGroupItem : DockPanel
    {
        // ******************* Static

        public static readonly DependencyProperty
            ContentProperty     =DependencyProperty.Register(nameof(Content), typeof(object), typeof(PXGroupItem), new PropertyMetadata(OnPropChanged)),
            LabelProperty       =DependencyProperty.Register(nameof(Label), typeof(string), typeof(PXGroupItem), new PropertyMetadata(OnPropChanged)),
            CountProperty       =DependencyProperty.Register(nameof(Count), typeof(int), typeof(PXGroupItem),   new PropertyMetadata(OnPropChanged)),
            IsExpandedProperty  =DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(PXGroupItem),   new PropertyMetadata(OnPropChanged));

        private static readonly BitmapSource
            sExpanded   =UI.GetUIIcon("expand-open",16),
            sCloseded   =UI.GetUIIcon("expand-close",16);

        // ******************* Fields

        private readonly StackPanel Header;
        private readonly TextBlock 
            TBContent  =new TextBlock().SetMargin(2).Set(HorizontalAlignment.Left).Set(VerticalAlignment.Center), 
            TBCount    =new TextBlock().SetMargin(2,4).Set(HorizontalAlignment.Left).Set(VerticalAlignment.Center);
        private readonly Image
            Icon       =new Image{Width =14,Height=14}.SetMargin(4, 2, 0, 2).Set(HorizontalAlignment.Left).Set(VerticalAlignment.Center);

        // ******************* Constructor

        public PXGroupItem()
        {
            // Runs before the header exists but needs only the field-initialized parts, so it
            // shows the closed icon and no count.
            UpdateContent();

            MouseLeftButtonDown+=(a,b)=>
            {
                IsExpanded=!IsExpanded;
            };

            TBContent.SetFont(Theme.EFont.UI);
            TBCount.SetFont(Theme.EFont.UI).SetWeight(System.Windows.FontWeights.Thin);

            // Header is assigned before it is added, so OnVisualChildrenChanged recognises it and
            // does not take it as Content.
            Header=new StackPanel{Orientation =Orientation.Horizontal,Background=FBrush.GroupBrush}
                .Add(Icon).Add(TBContent).Add(TBCount);
            this.Add(Header, Dock.Top);
        }

        // ******************* Attributes

        public object       Content         { get => GetValue(ContentProperty);     set => SetValue(ContentProperty, value);    }
        public int          Count           { get => (int)GetValue(CountProperty);  set => SetValue(CountProperty, value);       }
        public bool         IsExpanded      { get => (bool)GetValue(IsExpandedProperty);    set => SetValue(IsExpandedProperty, value);         }
        public string       Label           { get => (string)GetValue(LabelProperty);         set => SetValue(LabelProperty, value);              }

        // ******************* Methods

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            // Turns children added through Children into Content, which OnPropChanged then binds.
            if (Header!=visualAdded)Content=visualAdded;
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        }
        private void UpdateContent()
        {
            Icon.Source =IsExpanded ? sExpanded : sCloseded;
            TBContent.Text=Label;
            // A count of 5 shows as a space followed by 5, and zero shows nothing.
            TBCount.Text=Count==0 ? "" : $" {Count}";
        }
        private static void OnPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var gi=(PXGroupItem)d;
            if (e.Property==ContentProperty)
            {
                // The old element leaves the panel and loses its visibility binding, so it no
                // longer follows this item.
                if (e.OldValue is FrameworkElement fe)
                {
                    gi.Children.Remove(fe);
                    BindingOperations.ClearBinding(fe, VisibilityProperty);
                }
                if (e.NewValue is FrameworkElement fe2)
                {
                    // The Contains check covers an element that is already a child, which reaches
                    // here through OnVisualChildrenChanged. Adding it twice would throw.
                    if (!gi.Children.Contains(fe2))gi.Children.Add(fe2);
                    // BooleanToVisibilityConverter maps false to Collapsed.
                    fe2.DataBind(VisibilityProperty, "IsExpanded", gi, new BooleanToVisibilityConverter());
                }
            }
            else
            {
                gi.UpdateContent();
            }
        }
    }
}
