using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Flux {
   /// <summary>Angle constants and conversions the engine names without a class prefix (through using static).</summary>
   public static class MathNames {
      public const double Pi = Math.PI, TAU = 2 * Math.PI, Tau = 2 * Math.PI, HPI = Math.PI / 2, PIO2 = Math.PI / 2;
      /// <summary>Radians to degrees.</summary>
      public static double R2D(double radians) => radians * 57.2957795130823209;
      /// <summary>Degrees to radians.</summary>
      public static double D2R(double degrees) => degrees / 57.2957795130823209;
      public static double Sq(double a) => a * a;
      /// <summary>Exchanges the two values.</summary>
      public static void Swap<T>(ref T a, ref T b) { var t = a; a = b; b = t; }
   }

   /// <summary>Unit conversion helpers.</summary>
   public static class Utils {
      /// <summary>Degrees to radians.</summary>
      public static double ToRad(double degrees) => degrees * Math.PI / 180;
   }

   /// <summary>Small string, number and bool helpers the engine calls as extension methods.</summary>
   public static class CoreExtensions {
      /// <summary>The transform that takes the coordinate system's local coordinates to its frame (Matrix3.To).</summary>
      public static Matrix3 ToInvertible(this CoordSystem cs) => Matrix3.To(cs);
      /// <summary>A sequence holding just this one item.</summary>
      public static IEnumerable<T> Yield<T>(this T item) { yield return item; }

      /// <summary>The text of string ID <paramref name="id"/> formatted with args; the given english text where the ID has none.</summary>
      public static string XLat(this string s, int id, params object[] args) {
         string t = id.XL();
         return string.Format(t == id.ToString() ? s : t, args);
      }

      /// <summary>Formats the string with the args.</summary>
      public static string L(this string s, params object[] args) => string.Format(s, args);

      /// <summary>The name followed by the args, e.g. "Bend".X(3) is "Bend 3".</summary>
      public static string X(this string s, params object[] args) => args.Length == 0 ? s : s + " " + string.Join(" ", args);

      /// <summary>True when the string holds the character, ignoring case.</summary>
      public static bool ContainsIC(this string s, char ch) => s.IndexOf(ch.ToString(), StringComparison.OrdinalIgnoreCase) >= 0;

      /// <summary>Passes the value to the function and returns its result.</summary>
      public static R Pipe<T, R>(this T value, Func<T, R> fn) => fn(value);

      public static bool NotBlank(this string s) => !string.IsNullOrWhiteSpace(s);
      public static bool IsNotBlank(this string s) => !string.IsNullOrWhiteSpace(s);
      public static bool IsNotBlank<T>(this IReadOnlyCollection<T> c) => c != null && c.Count > 0;
      public static string SanitizeFilename(this string s) => FX.SanitizeFilename(s);
      public static bool IsFlexCell(this string mc) => FCUtil.IsFlexCell(mc);
      public static string ExpandPath(this string path, string partname) => FX.ExpandPath(path, "", partname);

      public static double Abs(this double a) => Math.Abs(a);
      public static float Abs(this float a) => Math.Abs(a);
      public static double Pow(this double a, double b) => Math.Pow(a, b);
      public static double Sq(this double a) => a * a;
      public static double MathSqrt(this double a) => Math.Sqrt(a);
      public static double DegToRad(this double degrees) => degrees / 57.2957795130823209;
      /// <summary>Not zero (beyond the 1e-6 tolerance of IsZero).</summary>
      public static bool NE0(this double a) => !a.IsZero();
      public static bool AngleEQ(this double a, double b) => BA.AngleEQ(a, b);

      /// <summary>Picks <paramref name="whenTrue"/> or <paramref name="whenFalse"/> by the flag.</summary>
      public static T eq<T>(this bool b, T whenTrue, T whenFalse) => b ? whenTrue : whenFalse;
      public static int B2I(this bool b) => b ? 1 : 0;
      public static bool IsEven(this int n) => (n & 1) == 0;

      /// <summary>True when the value is one of the given ones.</summary>
      public static bool IsIn<T>(this T value, params T[] set) where T : struct, Enum => Array.IndexOf(set, value) >= 0;

      /// <summary>Stores value in the field; false (and no store) when it already holds that value.</summary>
      public static bool Set<T>(ref this T field, T value) where T : struct {
         if (EqualityComparer<T>.Default.Equals(field, value)) return false;
         field = value;
         return true;
      }

      /// <summary>Reads the field or property of that name from the object (public or not); a path such as "Info.Unit" is followed member by member.</summary>
      public static object GetField(this object obj, string name) => BA.GetField(obj, name);

      // Float forms of the double helpers (an extension receiver is not widened from float to double)
      public static bool IsZero(this float a, double delta) => Math.Abs(a) < delta;
      public static bool EQ(this float a, double b) => ((double)a).EQ(b);
      public static double Along(this float f, double a, double b) => ((double)f).Along(a, b);
      public static double LieOn(this float f, double a, double b) => ((double)f).LieOn(a, b);
      public static double Max(this float a, double b) => Math.Max(a, b);
   }
}
