/*
 * Two converters for free-form text: one shows float arrays as comma lists and parses them back
 * without unit scaling, and the other turns one, two or four numbers into a Margin2.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using NC;

namespace Dradetor
{
  class FloatArrayConverter : UIConverter
  {
    public static readonly FloatArrayConverter It = new FloatArrayConverter();

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return "";
      // Elements use float.ToString with the current culture and no unit scaling, unlike
      // ClampConverter.
      if (value is float[] arr)
        return string.Join(", ", arr.Select(x => (x.ToString() ?? "")));
      return value;
    }

    public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;

      if (value is string s)
      {
        // The array that BA.TryParse writes is returned without checking its boolean result.
        BA.TryParse(s, out float[] arr);
        return arr;
      }

      return null;
    }
  }


  class MarginFormatConverter : UIConverter
  {
    public static MarginFormatConverter It = new MarginFormatConverter();

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value.IsNull()) return null;
      // Commas and spaces both separate values and empty tokens are dropped; double.Parse throws
      // on any token that is not a number.
      var prm = value.ToString()
        .Split(new char[] { ',', ' ' })
        .Where(x => !string.IsNullOrEmpty(x))
        .Select(x => double.Parse(x.Trim()))
        .ToList();

      // One value fills all four sides, and two values repeat as a,b,a,b, so "5 10" gives
      // 5,10,5,10.
      if (prm.Count == 1)
      {
        prm.Add(prm[0]);
        prm.Add(prm[0]);
        prm.Add(prm[0]);
      }

      if (prm.Count == 2)
      {
        prm.Add(prm[0]);
        prm.Add(prm[1]);
      }

      // Three values return null, and beyond four only the first four are used.
      if (prm.Count < 4) return null;

      var m = new Margin2(prm[0], prm[1], prm[2], prm[3]);

      // An all-zero margin gives null.
      return m.IsZero ? null : m;
    }
  }
}
