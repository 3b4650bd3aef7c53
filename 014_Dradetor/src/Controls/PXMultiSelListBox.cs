/*
 * Lists items as plain text blocks in a vertically scrolling stack, and a mouse press toggles each
 * block between selected and unselected. Selection lives in a bool array copied from the caller's
 * list. Each text block's Tag holds its index, which ToggleItem uses to flip the flag and recolor
 * the block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dradetor.Controls
{
    /// <summary>
    /// Implements a very simple list of items that can be multi-selected.
    /// Intended for cases when actual ListBox and CheckBoxes are overkill due to their overhead
    /// </summary>
    public sealed class PXMultiSelListBox : Border
    {
        // ******************* Static
        private static Brush mSelBrush;

        // ******************* Fields
        private readonly bool[] mSelected;

        // ******************* Constructor

        public PXMultiSelListBox(IList<object> items, IList<bool> selected)
        {
            // selected needs at least as many entries as items, or the loop below throws. Copying
            // leaves the caller's list untouched.
            mSelected=selected.ToArray();

            StackPanel stack=new StackPanel{Orientation=Orientation.Vertical};

            for (int i=0;i<items.Count;i++)
            {
                var tb=new TextBlock{Text=items[i].ToString(),Tag=i,
                    Padding=Geo.Thk(2,0,2,0),
                    Background=mSelected[i] ? SelBrush : FBrush.CtrlBgrd
                };
                tb.MouseDown+=ToggleItem;
                stack.Add(tb);
            }

            var scroll=new ScrollViewer{HorizontalScrollBarVisibility=ScrollBarVisibility.Hidden,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            scroll.Content=stack;
            Child=scroll;
        }
        // ******************* Attributes
        
        public bool[] Selected => mSelected;
        
        // ******************* Methods

        private void ToggleItem(object sender, MouseButtonEventArgs e)
        {
            var tb=(TextBlock)sender;
            var i=(int)tb.Tag;
            mSelected[i]=!mSelected[i];
            tb.Background=mSelected[i] ? SelBrush : FBrush.CtrlBgrd;
        }

        private static Brush SelBrush => mSelBrush??=GetSelBrush();

        /// <summary>
        /// Built once and cached, using the system highlight color at a default TextBox's
        /// SelectionOpacity. The brush is frozen so that one instance can be shared by every block.
        /// </summary>
        private static Brush GetSelBrush()
        {
            double opacity=new TextBox().SelectionOpacity;
            SolidColorBrush br=new SolidColorBrush(SystemColors.HighlightColor);
            br.Opacity=opacity;
            br.Freeze();
            return br;
        }
    }
}
