/*
 * Immutable generic pair with value equality, comparing and hashing each item through the default
 * equality comparer for its type, which is cached in static fields; the == and != operators use
 * the same Equals.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Flux;

public struct VTuple<T1, T2> : IEquatable<VTuple<T1, T2>> {
    public readonly T1 Item1;
    public readonly T2 Item2;

    public VTuple(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }

    public bool Equals(VTuple<T1, T2> other) =>
        sCompare1.Equals(Item1, other.Item1) && sCompare2.Equals(Item2, other.Item2);

    public override bool Equals(object obj) {
        if (obj is VTuple<T1, T2> other) return Equals(other);
        return false;
    }

    /// <summary>
    /// Multiplying the first hash before adding the second makes swapped items usually hash
    /// differently.
    /// </summary>
    public override int GetHashCode() => sCompare1.GetHashCode(Item1) * -1521134295 + sCompare2.GetHashCode(Item2);

    public static bool operator ==(VTuple<T1, T2> left, VTuple<T1, T2> right) => left.Equals(right);
    public static bool operator !=(VTuple<T1, T2> left, VTuple<T1, T2> right) => !left.Equals(right);

    static readonly EqualityComparer<T1> sCompare1 = EqualityComparer<T1>.Default;
    static readonly EqualityComparer<T2> sCompare2 = EqualityComparer<T2>.Default;
}

public struct VTuple {
    /// <summary>
    /// Lets the item types be inferred from the arguments.
    /// </summary>
    public static VTuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2) => new(item1, item2);
}
