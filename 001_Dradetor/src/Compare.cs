/*
 * Generic equality and ordering comparer built on IComparable<T>, plus shared static instances for
 * double, float, int, long and case-insensitive ordinal strings. The float instance replaces exact
 * equality with the EQ extension and hashes the value after Round(6), and its Compare reports ties
 * for values EQ accepts.
 */
namespace Dradetor {
  public class Comparer<T> : IEqualityComparer<T>,IComparer<T> where T: IComparable<T> {
    public virtual int Compare(T? x, T? y) {
      // For a reference type T a null x throws here; the ! only silences the nullable warning.
      return x!.CompareTo(y);
    }
    public virtual bool Equals(T? x, T? y) {
      return x!.CompareTo(y)==0;
    }
    public virtual int GetHashCode(T obj) {
      return obj!.GetHashCode();
    }
  }
  public static class Compare {
    private class DoubleComparer : Comparer<double> {
      /// <summary>
      /// Equals is the exact base comparison. Other cases, NaN included, follow CompareTo ordering.
      /// </summary>
      public override int Compare(double x, double y) {
        if(Equals(x,y))
          return 0;
        return x.CompareTo(y);
      }
    }
    private class SingleComparer : Comparer<float> {
      public override int Compare(float x, float y) {
        // Values that EQ treats as equal return 0 even where CompareTo would order them, so
        // near-equal floats sort as ties.
        if(Equals(x,y))
          return 0;
        return x.CompareTo(y);
      }
      public override bool Equals(float x, float y) {
        return x.EQ(y);
      }
      public override int GetHashCode(float obj) {
        // The hash is taken from the rounded value rather than the raw float.
        return obj.Round(6).GetHashCode();
      }
    }

    public static readonly Comparer<double> Double = new DoubleComparer();
    public static readonly Comparer<float> Single = new SingleComparer();
    public static readonly Comparer<int> Int = new Comparer<int>();
    public static readonly Comparer<long> Long = new Comparer<long>();
    public static readonly StringComparer StrIC = StringComparer.OrdinalIgnoreCase;
  }
}
