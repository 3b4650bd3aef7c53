/*
 * WPF value converters that turn bound model values into display text or visibility and, for some,
 * parse edited text back. Every converter derives from UIConverter, whose defaults pass values
 * through and map null or DBNull to null; most expose a shared static instance (It, or a named
 * variant per semantics) for use from bindings. Numeric, size, margin and point converters
 * multiply by a scale from UI for their ESemantics on the way out, and the parsing ones divide by
 * that scale on the way back. Lookup converters resolve ids or names to machines, users,
 * translated enums or status symbols.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Text;
using System.Windows.Media.TextFormatting;
using System.Data;
using NC;

namespace Dradetor
{
  /// <summary>
  /// Base class for most converters. Handle nulls
  /// </summary>
  public class UIConverter : IValueConverter
  {
    /// <summary>
    /// Override it!
    /// </summary>
    public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // The default round trip is identity: converters that only format for display inherit this,
      // so the target value goes back to the source unchanged.
      return value;
    }

    /// <summary>
    /// Override it!
    /// </summary>
    /// <param name="value">Null of DBNull is converted to null</param>
    /// <returns>null for any error or invalid input or stuff like this, DoNothing is you need this</returns>
    public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Both null and DBNull become null, so data-row bindings and object bindings show the same
      // empty state; other values pass through.
      return IsNull(value) ? null : value;
    }

    /// <summary>
    /// Override it!
    /// </summary>
    public virtual bool Validate(object value)
    {
      // Only a C# null counts as invalid here; DBNull is not checked, unlike IsNull below.
      return value != null;
    }

    /// <summary>
    /// Shared null test for derived converters: true for a C# null or the ADO.NET DBNull singleton.
    /// </summary>
    protected static bool IsNull(object obj)
    {
      return obj == null || obj == DBNull.Value;
    }

  }

  // -------------------------------------------------------------------------------

  /// <summary>
  /// For setting to true if false.
  /// Use for example with "IsIndeterminate" to show/set a checkbox to indeterminate
  /// </summary>
  public class InvertBooleanConverter : UIConverter
  {
    /// <summary>
    /// Shared instance for bindings; the converter keeps no state, so one instance can serve every
    /// binding.
    /// </summary>
    public static readonly InvertBooleanConverter It = new InvertBooleanConverter();

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Null input is returned as is rather than inverted.
      if (value.IsNull())
        return value;
      // Non-bool input is first coerced to bool through Converter.Convert and then negated.
      if (value.GetType() != typeof(bool)) value = Converter.Convert(value, typeof(bool));
      return !((bool)value);
    }

    public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Negation is its own inverse, so ConvertBack reuses Convert: true shows as false and goes
      // back as true.
      return Convert(value, targetType, parameter, culture);
    }
  }

  // -------------------------------------------------------------------------------
  // -------------------------------------------------------------------------------

  /// <summary>
  /// Visible for a non-blank string, hidden otherwise
  /// </summary>
  public class StrToVisibilityConverter : UIConverter
  {
    public static readonly StrToVisibilityConverter It = new StrToVisibilityConverter();


    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Null, non-string values and blank strings all give Hidden, which keeps the element's
      // layout space, rather than Collapsed.
      if (value == null)
        return Visibility.Hidden;
      string s = value as string;
      if (s == null)
        return Visibility.Hidden;
      if (s.IsBlank())
        return Visibility.Hidden;
      return Visibility.Visible;
    }

    public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return Convert(value, targetType, parameter, culture);
    }
  }


  /// <summary>
  /// Shows a float array as a comma-separated list and parses such a list back into a float array.
  /// </summary>
  class ClampConverter : UIConverter
  {
    public static readonly ClampConverter It = new ClampConverter();

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Each element is formatted through ToUnit with the UI decimal count, and the results are
      // joined with ", ".
      if (value is float[] arr)
        return string.Join(", ", arr.Select(x => x.ToUnit((int)PX.Env.UIDecimals)));
      // Any other value shows as an empty string for text targets and leaves other targets
      // untouched through Binding.DoNothing.
      if (targetType == typeof(string))
        return "";
      return Binding.DoNothing;
    }

    public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var s = value?.ToString() ?? "";
      var parts = s.Trim().Split(',');
      var arr = new float[parts.Length];
      // Stored values keep at least three decimals even when the UI shows fewer: with UIDecimals 1
      // each parsed value is rounded to 3 places.
      var areaDecimals = Math.Max(3, (int)PX.Env.UIDecimals);
      for (int i = 0; i < arr.Length; i++)
      {
        // One unparsable or negative element rejects the whole list with null.
        if (!BA.TryParse(parts[i], out arr[i]) || arr[i] < 0) return null;
        // Dividing by UI.UnitScale converts the entered number: with a scale of 2, an entry of 5
        // is stored as 2.5.
        arr[i] = (float)Math.Round((arr[i] / UI.UnitScale), areaDecimals);
      }
      return arr;
    }
  }


  /// <summary>
  /// Builds a compact code from a Bag's StateID and ErrorCode, or an empty string when there is
  /// nothing to report.
  /// </summary>
  class ErrorCodeConverter : UIConverter
  {
    public static ErrorCodeConverter It = new ErrorCodeConverter();

    public ErrorCodeConverter()
    {
    }

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Non-Bag values, including null, give an empty string.
      if (!(value is Bag bag)) return "";
      S state = bag.Get<S>("StateID");
      E error = bag.Get<E>("ErrorCode");
      // An OK state together with error E.____ means no code is shown.
      if (state.IsOK() && error == E.____) return "";
      // The leading letter comes from the ToolingVM status; other bags fall back to St.error,
      // whose name starts with 'e'.
      var st = value is ToolingVM tvm ? tvm.Status : St.error;
      // State and error are each zero-padded to four digits: state 12 and error 7 on a bag that is
      // not a ToolingVM give "e00120007".
      return $"{st.ToString()[0]}{(int)state:D4}{(int)error:D4}";
    }
  }


  /// <summary>
  /// Convert enums to a proper string
  /// </summary>
  class EnumConvert : UIConverter
  {
    /// <summary>
    /// Preset instances: State and Error hide success values, while It translates any enum.
    /// </summary>
    public static EnumConvert State = new EnumConvert(ESemantics.State);
    public static EnumConvert Error = new EnumConvert(ESemantics.Error);
    public static EnumConvert It = new EnumConvert(ESemantics.Auto);

    private readonly ESemantics mSemantics;


    public EnumConvert(ESemantics sem)
    {
      mSemantics = sem;
    }

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;

      // The value is coerced to S first, so raw numbers work too; OK states show nothing.
      if (mSemantics == ESemantics.State)
      {
        var s = value.Convert<S>();
        return s.IsOK() ? "" : XLator.XL(s);
      }

      if (mSemantics == ESemantics.Error)
      {
        var e = value.Convert<E>();
        // Both E.____ and E.OK count as no error and show as empty.
        return (e == E.____ || e == E.OK) ? "" : XLator.XL(e);
      }

      // In Auto mode, enums are translated through XLator and non-enum values pass through
      // unchanged.
      return (value is Enum en) ? XLator.XL(en) : value;
    }
  }


  class MachineConverter : UIConverter
  {
    public static MachineConverter It = new MachineConverter();

    public MachineConverter()
    {
    }

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;
      string s = value?.ToString() ?? "";
      Machine m;

      // Numeric text is looked up as a machine id and any other text as a name; an unknown machine
      // shows as empty.
      if (int.TryParse(s, out int mid))
        m = Machine.Get( mid);
      else
        m = Machine.Get( s);

      return m == null ? "" : m.Name;
    }
  }


  /// <summary>
  /// Formats Margin2 or Bound2 values as text and parses four comma-separated numbers back; the
  /// Bound instance parses into Bound2 rather than Margin2.
  /// </summary>
  class MarginConverter : UIConverter
  {
    public static readonly MarginConverter It = new MarginConverter();
    public static readonly MarginConverter Bound = new MarginConverter() { mSem = ESemantics.Bound };

    ESemantics mSem = ESemantics.Margin;


    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return targetType == typeof(string) ? "" : Binding.DoNothing;

      var d = (int)PX.Env.UIDecimals;

      if (value is Margin2 m)
      {
        // With a unit scale of 1 the value is printed directly, without building a scaled copy.
        if (UI.UnitScale.EQ(1))
          return m.ToS(d);

        m = new(
          m.Left * UI.UnitScale,
          m.Bottom * UI.UnitScale,
          m.Right * UI.UnitScale,
          m.Top * UI.UnitScale);

        return m.ToS( d);
      }

      if (value is Bound2 b)
      {
        if (UI.UnitScale.EQ(1))
          return b.ToS( d);

        // A scaled bound is printed through a Margin2 built from XMin, YMin, XMax, YMax, the same
        // left, bottom, right, top order used for margins above.
        var m2 = new Margin2(
          b.XMin * UI.UnitScale,
          b.YMin * UI.UnitScale,
          b.XMax * UI.UnitScale,
          b.YMax * UI.UnitScale);

        return m2.ToS( d);
      }

      return targetType == typeof(string) ? "" : Binding.DoNothing;
    }

    public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var strPrm = value?.ToString() ?? "";

      // A lone "0" is handed straight to the Margin2 string constructor, for both the Margin and
      // the Bound instance.
      if (strPrm == "0")
        return new Margin2(strPrm);

      var parts = strPrm.Trim().Split(',');
      int count = parts.Length;

      // Exactly four parts are required, so "1,2,3" or five values return null.
      if (count != 4) return null;

      var prm = new double[4];
      for (int i = 0; i < count; i++)
        if (!BA.TryParse(parts[i], out prm[i]) || prm[i] < 0) return null;

      // Values are divided by UnitScale, reversing Convert: with a scale of 2, "2,4,6,8" becomes
      // Margin2(1, 2, 3, 4).
      if (mSem == ESemantics.Margin)
        return new Margin2(prm[0] / UI.UnitScale, prm[1] / UI.UnitScale, prm[2] / UI.UnitScale, prm[3] / UI.UnitScale);

      return new Bound2(prm[0] / UI.UnitScale, prm[1] / UI.UnitScale, prm[2] / UI.UnitScale, prm[3] / UI.UnitScale);
    }
  }


  /// <summary>
  /// Formats a number in the unit of its ESemantics, adding the unit legend for text targets, and
  /// parses entered numbers back to stored units.
  /// </summary>
  class NumberConverter : UIConverter
  {
    public NumberConverter() : this(ESemantics.Number)
    {
    }

    /// <summary>
    /// Length uses ESemantics.Number, the same semantics as the parameterless constructor.
    /// </summary>
    public static NumberConverter Length = new NumberConverter(ESemantics.Number);
    public static NumberConverter Weight = new NumberConverter(ESemantics.Weight);
    public static NumberConverter Area = new NumberConverter(ESemantics.Area);
    public static NumberConverter Time = new NumberConverter(ESemantics.Time);
    public static NumberConverter Angle = new NumberConverter(ESemantics.Angle);
    public static NumberConverter RunTime = new NumberConverter(ESemantics.RunTime);
    public static NumberConverter Percentage = new NumberConverter(ESemantics.Percentage);

    private readonly ESemantics mSemantics = ESemantics.Number;

    public NumberConverter(ESemantics sem)
    {
      mSemantics = sem;
    }

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null) return null;

      var v = value.Convert<double>();
      // The stored value is multiplied by the scale for this semantics before any rounding.
      v *= UI.GetScale(mSemantics);

      // Text targets get UIDecimals plus the unit legend, and RunTime text goes to ToDurationS;
      // other targets get a rounded double with IODecimals, or whole units for RunTime.
      if (targetType == typeof(string))
        if (mSemantics == ESemantics.RunTime)
          return ToDurationS(v);
        else
          return $"{v.Round((int)PX.Env.UIDecimals)}{UI.GetUnitLegend(mSemantics)}";
      else
      {
        short d = PX.Env.IODecimals;
        if (mSemantics == ESemantics.RunTime)
          d = 0;

        return v.Round((int)d);
      }
    }


    public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var s = value?.ToString() ?? "";
      // Parsing uses double.TryParse with the current thread culture rather than the culture
      // argument; text that does not parse gives null.
      if (!double.TryParse(s, out double d))
        return null;
      // Dividing by the same scale reverses Convert, with no rounding.
      return d / UI.GetScale( mSemantics);
    }


    string ToDurationS(double value)
    {
      // With ShowDurationInTimeSpan set, the value is truncated to whole seconds and shown in
      // TimeSpan's hh:mm:ss form, with a day prefix past 24 hours.
      if (PX.Env.ShowDurationInTimeSpan)
        return TimeSpan.FromSeconds((int)value).ToString() ?? "";
      
      // Above an hour, the value is split into whole hours and rounded minutes: 5400 is 1.5 hours
      // and prints "1h 30m".
      if (value > 3600)
      {
        var hours = value / 3600;
        var f = hours - (int)hours;
        hours -= f;
        var mins = (int)(f * 60  + 0.5d);

        // More than 55 minutes rounds up to the next hour, so 7170 prints "2h".
        if (mins > 55)
        {
          hours++;
          mins = 0;
        }
        var sm = $"{hours}h";
        // A single remaining minute is dropped, so 3660 prints "1h".
        if (mins > 1)
          sm += $" {mins}m";
        return sm;
      }
      
      // From 100 up to exactly 3600, the same split is done into minutes and seconds: 150 prints
      // "2m 30s" and 3600 prints "60m".
      if (value >= 100)
      {
        var minutes = value / 60;
        var f = minutes - (int)minutes;
        minutes -= f;
        var sec = (int)(f * 60 + 0.5d);

        if(sec > 55)
        {
          minutes++;
          sec = 0;
        }

        var sm = $"{minutes}m" ;
        if (sec > 1)
          sm += $" {sec}s";
        return sm;
      }
      // Below 100, the value is shown as rounded whole seconds, for example "99s".
      return $"{value.Round(0)}s";
    }
  }


  /// <summary>
  /// Formats a 2D size for the flat semantics and a 3D size for the obj semantics.
  /// </summary>
  class SizeConvert : UIConverter
  {
    public static SizeConvert Flat = new SizeConvert(ESemantics.flat);
    public static SizeConvert Model = new SizeConvert(ESemantics.obj);

    public SizeConvert() : this(ESemantics.obj)
    {
    }

    private readonly ESemantics mSemantics = ESemantics.obj;

    public SizeConvert(ESemantics sem)
    {
      mSemantics = sem;
    }

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;

      var scale = UI.GetScale(mSemantics);
      if (mSemantics == ESemantics.flat)
      {
        var s = value.Convert<Size2>();
        // Text targets are formatted by ToUnitS(-1) from the unscaled size; only other targets get
        // the size multiplied by the scale and formatted with IODecimals.
        if (targetType == typeof(string))
          return  s.ToUnitS( -1);

        s = s * scale;
        return s.ToS( (int)PX.Settings.Env.IODecimals);
      }
      else
      {
        var s = value.Convert<Size3>();
        if (targetType == typeof(string))
          return s.ToUnitS(-1); 
        
        s *= scale;
        return s.ToS( (int)PX.Settings.Env.IODecimals);
      }
    }
  }


  class StatusConvert : UIConverter
  {
    public static StatusConvert It = new StatusConvert();

    /// <summary>
    /// Indexed by status code: 0 is blank and 1 to 3 map to the symbols in order; any other code
    /// shows "?".
    /// </summary>
    static readonly string[] sStatus = new string[] { "", "✓", "*", "×" };

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;
      var i = value.Convert<short>();
      if (i >= 0 && i < sStatus.Length)
        return sStatus[i];
      return "?";
    }
  }



  class TSConverter : UIConverter
  {
    public static TSConverter It = new TSConverter();

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;

      int i = value.Convert<int>();
      // A timestamp of 0 shows as empty; other values become a date through BConverters.TSToDT and
      // are then translated through XL.
      if (i == 0)
        return "";

      return BConverters.TSToDT(i).XL(true);
    }
  }


  /// <summary>
  /// Produces an array with one entry per available NC machine, in StdOrderBy order, giving a
  /// part's tooling state on each machine.
  /// </summary>
  class ToolingStatusConverter : UIConverter
  {
    public static ToolingStatusConverter It = new ToolingStatusConverter();
    static readonly string[] sStatus = new string[] { "", "✓", "✗", "*" };

    public ToolingStatusConverter()
    {
    }

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;

      var st = new List<string>();
      var prm = parameter?.ToString();

      // Only NCMachine instances are included, so the array has one slot per NC machine.
      var macs = Machine.Available.StdOrderBy().OfType<NCMachine>();

      if (value is PartVM vm)
      {
        // For a PartVM, each machine gets its tooling's translated error code, or the translated
        // E.NoTooling when no tooling matches its ID.
        var toolings = vm.Item.Toolings;
        foreach (var mac in macs)
        {
          var t = toolings.FirstOrDefault(x => x.MachineID == mac.ID);

          st.Add(t.IsNull() ? E.NoTooling.XL() : t.ErrorCode.XL());
        }
      }
      else
      {
        // Any other value is treated as a packed status and decoded per machine through its
        // StatusBit.
        var status = value.Convert<long>();
        foreach (var m in macs)
        {
          var i = (int)PartUtils.GetToolingStatus(status, m.StatusBit);
          // A status index beyond the symbol table abandons the whole array and returns an empty
          // string.
          if (i >= sStatus.Length)
            return "";

          st.Add(sStatus[i]);
        }
      }

      return st.ToArray();
    }
  }


  class UserConverter : UIConverter
  {
    public static UserConverter It = new UserConverter();

    public UserConverter()
    {
    }

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;
      User m = null;
      string s = value?.ToString() ?? "";
      // Numeric text is looked up as a user id and any other text as a name.
      if (int.TryParse(s, out int mid))
        m = User.Get( (Id)mid);
      else
        m = User.Get( s);

      // Unknown users, and users for which IsEngine is true, show as empty.
      return m == null || m.IsEngine() ? "" : m.FullName;
    }
  }


  class YesNoConvert : UIConverter
  {
    public static YesNoConvert It = new YesNoConvert();

    public YesNoConvert()
    {
    }

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;

      // Any value is coerced to bool and shown as the translated yes or no string.
      return value.Convert<bool>() ? Str.Yes.XL() : Str.No.XL();
    }
  }


  class PointsConvert : UIConverter
  {
    public static PointsConvert It = new PointsConvert();
    /// <summary>
    /// Read once when the instance is built, so the shared It instance keeps that value for its
    /// lifetime.
    /// </summary>
    short IODecimals = PX.Env.IODecimals;

    public PointsConvert()
    {
    }

    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return null;

      var pts = value.Convert<Size2>();
      // Points are scaled with ESemantics.Points; text targets get an IODecimals string and other
      // targets get the scaled Size2.
      pts *= UI.GetScale(ESemantics.Points);
      
      if (targetType == typeof(string))
        return pts.ToS( (int)IODecimals);

      return pts;
    }
  }
}
