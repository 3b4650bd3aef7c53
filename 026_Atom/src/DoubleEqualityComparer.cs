/*
 * Treats two doubles as equal when they differ by less than Epsilon; every value hashes to zero,
 * so values within the tolerance always share a bucket.
 */
namespace Atom {
  using System;
  using System.Collections.Generic;

  public sealed class DoubleEqualityComparer : IEqualityComparer<Double> {
    private readonly Double Epsilon;

    public DoubleEqualityComparer(Double epsilon) {
      Epsilon = epsilon;
    }

    public Boolean Equals(Double a, Double b) {
      return Math.Abs(a - b) < Epsilon;
    }

    public Int32 GetHashCode(Double value) {
      // This will just end up calling Equals(double, double).
      return 0;
    }
  }
}
