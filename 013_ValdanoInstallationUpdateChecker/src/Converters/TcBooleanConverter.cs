namespace Valdano.Installation.UpdateChecker.Converters
{
  using System;
  using System.Globalization;
  using System.Windows.Data;

  /// <summary>
  /// Converts a boolean to one of two values (true gives the first); converting back gives true
  /// for a value equal to the first.
  /// </summary>
  public abstract class TcBooleanConverter<T> : IValueConverter
  {
    protected TcBooleanConverter(T trueValue, T falseValue)
    {
      True = trueValue;
      False = falseValue;
    }

    public T True { get; set; }

    public T False { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return value is bool b && b ? True : False;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return value is T t && Equals(t, True);
    }
  }
}
