namespace Valdano.Installation.UpdateChecker.Converters
{
  using System;
  using System.Windows;
  using System.Runtime.Versioning;
  
  
  /// <summary>
  /// Converter used to output visibility based on a boolean.
  /// </summary>
  public class TcBooleanToVisibilityConverter : TcBooleanConverter<System.Windows.Visibility> 
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="TcBooleanToVisibilityConverter" /> class.
    /// </summary>
    public TcBooleanToVisibilityConverter() :
      base(System.Windows.Visibility.Visible, System.Windows.Visibility.Collapsed)
	  {
	  }     
  }
}
