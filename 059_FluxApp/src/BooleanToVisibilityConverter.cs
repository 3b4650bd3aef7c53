/*
 * Converts a bool binding value to a WPF Visibility: true gives Visible and false gives Collapsed,
 * or Hidden when the field is false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Flux.App {
  [ValueConversion(typeof(bool), typeof(Visibility))]
  public class BooleanToVisibilityConverter : IValueConverter {
    /// <summary>
    /// Nothing in the class changes this field, so false always converts to Collapsed.
    /// </summary>
    private bool miCollapsed = true;
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture){
      if( !(bool)value ) return miCollapsed ? Visibility.Collapsed : Visibility.Hidden;
      else  return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      // Both Hidden and Collapsed convert back to false.
      return (Visibility)value == Visibility.Visible;
    }
  }
}
