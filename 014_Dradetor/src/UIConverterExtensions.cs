/*
 * Lets code call an IValueConverter outside a binding using the current UI culture; a null
 * converter returns the value unchanged.
 */
using System.Windows.Data;
using System.Globalization;
using System;
using System.Windows;

namespace Dradetor
{
  public static class UIConverterExtensions
  {
    public static object Convert(this IValueConverter C, object value, object parameter = null, Type targetType = null)
    {
      if (C == null)
        return value;

      // The target type defaults to string, the usual display target.
      return C.Convert(value, targetType ?? typeof(string), parameter, CultureInfo.CurrentUICulture);
    }

    public static object ConvertBack(this IValueConverter C, object value, object parameter = null, Type targetType = null)
    {
      if (C == null)
        return value;

      // Unlike Convert, a missing target type is passed on as null.
      return C.ConvertBack(value, targetType, parameter, CultureInfo.CurrentUICulture);
    }
  }
}
