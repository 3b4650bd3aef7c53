/*
 * Builds labelled form rows in WPF. Each extension method creates a horizontal StackPanel row,
 * appends it to the StackPanel it is called on, and returns that row. Most rows start with a
 * 150-wide, right-aligned, semi-bold key TextBlock, followed by an input or text control. AddRow
 * and AddRowTx build on AddRowEx, so layout changes there reach both of them. The combo and check
 * box variants repeat the row layout inline, using a uniform margin of 1.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace EvmeTec
{
    /// <summary>
    /// Members take the default values 0 to 3 in declaration order, so OK is both 0 and the default
    /// value of an EFlags.
    /// </summary>
    enum EFlags
    {
        OK,
        MaterialNotAssigned,
        MaterialMismatch,
        InvalidMaterial
    }

    internal static class UIExtensions
    {
        public static StackPanel AddRow( this StackPanel spKVList, string key, string value)
        {
            // Both out controls are discarded, so the caller receives only the row panel.
            return AddRowEx(spKVList, key, value, out _, out _);
        }
        public static StackPanel AddRowEx(this StackPanel spKVList, string key, string value, out TextBlock txtKey, out TextBlock txtVal)
        {
            //kv
            StackPanel sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 1, 1, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            //key
            txtKey = new TextBlock()
            {
                Width = 150,
                Text = $"{key}  ",
                FontWeight = FontWeights.DemiBold,
                TextAlignment = TextAlignment.Right,
            };
            sp.Children.Add(txtKey);
            //value
            txtVal = null;
            // A null value gives a key-only row and leaves txtVal null, so callers must check it
            // before use. AddRowTx depends on this to put its own control in the value slot.
            if (value != null)
            {
                txtVal = new TextBlock()
                {
                    Width = 150,
                    Text = $"{value}",
                };
                sp.Children.Add(txtVal);
            }
            // The row is attached before it is returned, so repeated calls stack rows in the order
            // they were called.
            spKVList.Children.Add(sp);

            return sp;
        }

        public static StackPanel AddRowTx(this StackPanel spKVList, string key, string value, out TextBlock txtKey, out TextBox txtVal)
        {
            // Passing null makes AddRowEx build only the key, so the TextBox becomes the row's
            // second child. It keeps AddRowEx's margin of (0,1,1,1) rather than the margin of 1
            // used by the combo row.
            StackPanel sp = AddRowEx(spKVList, key, null, out txtKey, out _);
            txtVal = new TextBox()
            {
                Width = 150,
                Text = value
            };
            sp.Children.Add(txtVal);
            return sp;
        }

        /// <summary>
        /// ItemsSource holds the given list itself. Because IsEditable is true, the user can type
        /// text that is not in the list, so read the typed value from Text rather than only from
        /// SelectedItem.
        /// </summary>
        public static StackPanel AddRowCombo(this StackPanel spKVList, string key, List<string> value, out TextBlock txtKey, out ComboBox txtCombo)
        {
            //kv
            StackPanel sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            //key
            txtKey = new TextBlock()
            {
                Width = 150,
                Text = $"{key}  ",
                FontWeight = FontWeights.DemiBold,
                TextAlignment = TextAlignment.Right,
            };
            //val
            txtCombo = new ComboBox
            {
                Width = 150,
                IsEditable = true,
                ItemsSource = value
            };

            //add
            sp.Children.Add(txtKey);
            sp.Children.Add(txtCombo);
            // The key is added before the combo, giving the same left-to-right order as the text
            // rows.
            spKVList.Children.Add(sp);
            return sp;
        }
        /// <summary>
        /// The check box has no content of its own; it sits right of the key label with a top
        /// margin of 4 inside the row.
        /// </summary>
        public static StackPanel AddRowCheckBx(this StackPanel spKVList, string key, out TextBlock txtKey, out CheckBox cbxKey)
        {
            //kv
            StackPanel sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            //key
            txtKey = new TextBlock()
            {
                Width = 150,
                Text = $"{key}  ",
                FontWeight = FontWeights.DemiBold,
                TextAlignment = TextAlignment.Right,
            };
            //val
            cbxKey = new CheckBox()
            {
                Margin = new Thickness(0, 4, 0, 0)
            };

            //add
            sp.Children.Add(txtKey);
            sp.Children.Add(cbxKey);
            spKVList.Children.Add(sp);
            return sp;
        }
        // new simpler
        public static StackPanel AddRowCheckBox(this StackPanel spKVList, string key, out CheckBox cbxKey)
        {
            //kv
            StackPanel sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(1, 5, 1, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            //key
            cbxKey = new CheckBox()
            {
                Content = key ?? "",
            };
            //add
            sp.Children.Add(cbxKey);
            // As with the other rows, it is appended to spKVList before it is returned.
            spKVList.Children.Add(sp);
            return sp;
        }
    }
}
