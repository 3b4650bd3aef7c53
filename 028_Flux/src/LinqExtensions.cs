#pragma warning disable S2223, S1118, S4220, S4910, MA0048, CA1002, S1942, CA1851, IDE0060, S3776, RCS1077, MA0016, S4210, S2333

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux
{
    public static class LinqExtensions
    {
        // list.AddM[Range](items)
        public static void AddM<T>(this IList<T> list, params T[] array)
        {
            foreach (var elem in array) list.Add(elem);
        }
        public static void AddM<T>(this IList<T> list, IEnumerable<T> elems)
        {
            foreach (var elem in elems) list.Add(elem);
        }

        // list.AddM[Range](items)
        public static void AddM<T>(this IList<T> list, T e1, T e2)
        {
            list.Add(e1);
            list.Add(e2);
        }

        // list.AddM[Range](items)
        public static void AddM<T>(this IList<T> list, T e1, T e2, T e3)
        {
            list.Add(e1);
            list.Add(e2);
            list.Add(e3);
        }

        // list.AddM[Range](items)
        public static void AddM<T>(this IList<T> list, T e1, T e2, T e3, T e4)
        {
            list.Add(e1);
            list.Add(e2);
            list.Add(e3);
            list.Add(e4);
        }

        //
        // Takes an IEnumerable<T>, returns an IEnumerable<T> omitting the last one
        //
        public static IEnumerable<T> SkipLast<T>(this IEnumerable<T> seq)
        {
            // The previous element is held back one step, so the last element is never returned;
            // an empty or single-element sequence yields nothing.
            bool first = true;
            T prev = default;
            foreach (var elem in seq)
            {
                if (first)
                    first = false;
                else
                    yield return prev;
                prev = elem;
            }
        }

        // queue.Add(elem) calls Enqueue(elem)
        public static void Add<T>(this Queue<T> queue, T elem)
            => queue.Enqueue(elem);

        // list.AddNonNull(obj)
        public static void AddNonNull<T>(this IList<T> list, T value)
        {
            if (value != null)
                list.Add(value);
        }

        // True if any of the elements of type Boolean are True
        public static bool AnyTrue(this IEnumerable<bool> seq)
        {
            foreach (var elem in seq)
                if (elem) return true;
            return false;
        }

        // True if all of the elements of type Boolean are True
        public static bool AllTrue(this IEnumerable<bool> seq)
        {
            foreach (var elem in seq)
                if (!elem) return false;
            return true;
        }

        // Same as Add(), but takes an IEnumerable
        public static void AddRange<T>(this HashSet<T> hashset, IEnumerable<T> list)
        {
            foreach (var elem in list)
                hashset.Add(elem);
        }

        //
        // Returns a subsequence after a given element, EXCLUSIVE
        //
        // for example: {5, 3, 7, 6, 7}.After(7) == {6, 7}           // second 7 is the trailing edge
        //              {false, true, true}.After(true) == {true}    // second true is the trailing edge
        //              {2, 5}.After(3) == {}                        // Empty case: no second 3
        //
        // The diagnostic at the end helps to identify errors
        //
        public static IEnumerable<T> After<T>(this IEnumerable<T> seq, T marker)
        {
            bool seen = false;
            foreach (var elem in seq)
            {
                // The yield comes before the marker test, so only elements after the first match
                // are returned and the marker itself is excluded.
                if (seen) yield return elem;
                if (Equals(elem, marker))       // Cater for T = double, T = quat, etc. 
                    seen = true;
            }
            // Runs only once the result is fully enumerated, and only when the marker never
            // appeared.
            if (!seen) Debug.Suspicious(39);
        }

        //
        // Returns the item after the given item in an IList<T>
        //
        public static T Next<T>(this IList<T> seq, T marker)
        {
            int n = seq.IndexOf(marker);
            if (n == -1) throw new IndexOutOfRangeException();
            // Throws from the indexer when the marker is the last element.
            return seq[n + 1];
        }

        // True if all elements in sequence are the same
        public static bool AllSame<T>(this IEnumerable<T> seq)
        {
            T prev = default;
            bool first = true;
            foreach (var elem in seq)
            {
                if (first)
                {
                    prev = elem;
                    first = false;
                }
                // The first element is compared with itself, so an empty or single-element
                // sequence returns true.
                if (!Equals(elem, prev))
                    return false;
            }
            return true;
        }

        // True if all elements in sequence are the same
        public static bool AllSame<T>(this IEnumerable<T> seq, Func<T, T, bool> equals)
        {
            T prev = default;
            bool first = true;
            foreach (var elem in seq)
            {
                if (first)
                {
                    prev = elem;
                    first = false;
                    // Skipping the self-comparison keeps the equals delegate from seeing the same
                    // element twice.
                    continue;
                }
                if (!equals(elem, prev))
                    return false;
            }
            return true;
        }

        // List.At(i) but with bounds checking, Out of bounds call returns default
        public static T AtOrDefault<T>(this IList<T> list, int n)
        {
            // Negative or too-large indices return default instead of throwing; a null list still
            // throws here, unlike At.
            if (n < 0 || n >= list.Count)
                return default;
            return list[n];
        }

        // Alias for AtOrDefault()
        public static T At<T>(this IList<T> list, int n)
        {
            if (list == null || n < 0 || n >= list.Count)
                return default;
            return list[n];
        }

        //
        // Returns the item before the given item in any IEnumerable<T>
        //
        public static T Prev<T>(this IEnumerable<T> seq, T marker)
        {
            bool first = true;
            T prev = default;
            foreach (var elem in seq)
            {
                if (Equals(elem, marker))        // Cater for T = double, T = quat, etc. 
                {
                    // The marker at the very first position has no predecessor, so this throws as
                    // for a missing marker.
                    if (first)
                        throw new IndexOutOfRangeException();
                    return prev;
                }
                first = false;
                prev  = elem;
            }
            throw new IndexOutOfRangeException();
        }

        //
        // Returns a subsequence up to a specific item, EXCLUSIVE
        //
        // for example: {5, 3, 7, 6, 7}.Before(7) == {5, 3}             // first 7 is the trailing edge
        //              {false, true, true}.Before(true) == {false}     // first true is the trailing edge
        //              {2, 5}.Before(3) == {2, 5}                      // no 3 present
        //
        // The diagnostic at the end helps to identify errors
        //
        public static IEnumerable<T> Before<T>(this IEnumerable<T> seq, T marker)
        {
            foreach (var elem in seq)
            {
                if (Equals(elem, marker))   // Cater for T = double, T = quat, etc. 
                    yield break;
                yield return elem;
            }
            // Reached only when the marker is absent, because a match leaves with yield break.
            Debug.Suspicious(40);
        }

        //
        // Cap value, such that min <= x <= max
        //
        public static T Clamp<T>(this T input, T min, T max) where T : IComparable<T>
        {
            // If min exceeds max the result is max.
            if (input.CompareTo(min) < 0) input = min;
            if (input.CompareTo(max) > 0) input = max;
            return input;
        }

        //
        // Returns a cartesian product of two sequences - a 2D array
        //
        public static IEnumerable<V> Cartesian<T, U, V>(this IEnumerable<T> seq1,
                        IEnumerable<U> seq2, Func<T, U, V> func)
        {
            foreach (var elem1 in seq1)
                foreach (var elem2 in seq2)
                    yield return func(elem1, elem2);
        }

        //
        // Returns a new sequence with 'extra' concatenated
        //
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> seq, T extra)
        {
            foreach (var elem in seq)
                yield return elem;
            yield return extra;
        }

        //
        // Returns the number of elements that equal the input
        //
        public static int Count<T>(this IEnumerable<T> seq, T value) where T : IEquatable<T>
        {
            int count = 0;
            foreach (var elem in seq)
                if (elem.Equals(value)) count++;
            return count;
        }

        //
        // Returns a sequence without duplicate elements
        //
        public static IEnumerable<T> Unique<T>(this IEnumerable<T> seq)
            where T : IComparable<T>
        {
            bool first = true;
            T prev = default;

            // Sorting first puts equal elements next to each other, so only adjacent ones need
            // comparing; output is in ascending order, not input order.
            foreach (var elem in seq.Sorted())
            {
                if (first || prev.CompareTo(elem) != 0)
                     yield return elem;
                first = false;
                prev = elem;
            }
        }

        // Like SELECT_DISTINCT items in SQL, keeps the first element of each key
        public static IEnumerable<T> DistinctBy<T, U>(this IEnumerable<T> seq, Func<T, U> selector)
        {
            // GroupBy keeps groups in order of first key appearance, so the first occurrence of
            // each key is kept in input order.
            return  seq.GroupBy(a => selector  (a)).Select(group => group.First ());
        }

        //
        // Enumerate all the elements of the grid (2D array) 
        //
        public static IEnumerable<T> Enum<T>(this T[,] array)
        {
            for (int i = 0, n = array.GetLength(0); i < n; i++)
                for (int j = 0, k = array.GetLength(1); j < k; j++)
                    yield return array[i, j];
        }

        //
        // Treats a null sequence as an empty one
        //
        public static IEnumerable<T> Enum<T>(this IEnumerable<T> list)
        {
            // A null sequence yields nothing instead of throwing.
            if (list != null)
                foreach (var elem in list)
                    yield return elem;
        }

        //
        // Ignore the occurrences of 'except' and return all other elements
        //
        public static IEnumerable<T> Except<T>(this IEnumerable<T> list, T except)
        {
            foreach (T elem in list)
                if (!Equals(elem, except)) yield return elem;
        }

        //
        // Filter out the occurrences described in a predicate
        //
        public static IEnumerable<T> Except<T>(this IEnumerable<T> list, Predicate<T> predicate)
        {
            foreach (var elem in list)
                if (!predicate(elem)) yield return elem;
        }

        // Final element in a sequence
        public static T Final<T>(this IList<T> list)
        {
            // Throws on an empty list.
            return list[list.Count - 1];
        }

        // List.ForEach(f) but using IEnumerable<T> instead
        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> pred)
        {
            foreach (var elem in collection) pred(elem);
        }

        //
        // Like SelectPair, but processes a function that takes two arguments of the input type
        //
        public static void ForEachPair<T>(this IEnumerable<T> src, Action<T, T> action)
        {
            bool first = true;
            T prev = default;
            foreach (var item in src)
            {
                if (!first)
                    action(prev, item);
                prev  = item;
                first = false;
            }
        }

        //
        // Like ForEachPair, but loops both ends
        //
        public static void ForEachPairCircular<T>(this IEnumerable<T> src, Action<T, T> action)
        {
            bool first = true;
            T prev = default;
            T first_elem = default;
            foreach (var item in src)
            {
                if (!first)
                    action(prev, item);
                else
                    first_elem = item;
                prev = item;
                first = false;
            }
            // With a single element the action receives that element paired with itself.
            if (!first)
                action(prev, first_elem);
        }

        // Converts the immutable array to a plain array, or null if it is default
        // Example:  object[] an_array = objs.FromIArray() ?? new object[0];
        public static T[] FromIArray<T>(this ImmutableArray<T> iarray)
        {
            // A default ImmutableArray has no backing array, so null is returned instead of
            // throwing on ToArray.
            if (iarray.IsDefault)
                return null;
            return iarray.ToArray();
        }

        //
        // Returns number of elements in a .NET array
        //
        public static int GetElemCount(this Array array)
        {
            // Product of every dimension length; an array with a zero-length dimension gives 0.
            int prod = 1;
            for (int i = 0; i < array.Rank; i++)
                prod *= array.GetLength(i);
            return prod;
        }

        //
        // This is like python slice notation, retrieves a subsequence
        //
        public static IEnumerable<T> GetRange<T>(this T[] array, int index, int count)
        {
            // Sanity check
            if (index  < 0 || count < 0) throw new ArgumentOutOfRangeException(nameof(index));
            // Ordinary argument checks throw at once only when enumeration starts, because this
            // method is an iterator.
            if (index + count > array.Length) throw new ArgumentException("Out of range");

            // Does not support negative index or counts greater than array size
            for (int i = index, c = (index + count); i < c; i++)
                yield return array[i];
        }

        public static void GetSplitIndices(this Array array, int n, int[] idx)
        {
            for (int i = 0; i < array.Rank; i++)
            {
                int r = array.GetLength(i);
                // Splits the flat index n into per-dimension indices with dimension 0 varying
                // fastest, e.g. lengths {2, 3} and n 5 give {1, 2}. idx must hold at least Rank
                // entries.
                idx[i] = n % r;
                n /= r;
            }
        }

        //
        // This method is missing from the .NET Standard framework
        // This unambigously invokes the IList method instead
        //
        public static int IndexOf<T>(this T[] array, T item)
        {
            // Casting to IList picks the interface method and avoids calling this extension
            // recursively.
            IList<T> list = array;
            return list.IndexOf(item);
        }

        // Like List.IndexOf but based on reference equality only
        public static int IndexOf<T>(this IReadOnlyList<T> list, T item) where T : class
        {
            for (int i = 0, n = list.Count; i < n; i++)
                if (ReferenceEquals(list[i], item))
                    return i;
            return -1;
        }

        //
        // Same as IndexOf(), but takes a predicate instead of a value
        //
        public static int IndexOf<T>(this IList<T> list, Predicate<T> pred)
        {
            for (int i = 0; i < list.Count; i++)
                if (pred(list[i])) return i;
            return -1;
        }

        //
        // A format of Intersect() that often suffices
        //
        public static bool IsSupersetOf<T>(this IEnumerable<T> bigSet, IEnumerable<T> smallSet)
        {
            foreach (var item in smallSet)
                if (!bigSet.Contains(item))
                    return false;
            return true;
        }

        //
        // A simpler format of Intersect() that often suffices
        //
        public static bool Intersects<T>(this IEnumerable<T> seq1, ICollection<T> seq2)
        {
            return seq1.Any(seq2.Contains);
        }

        //
        // Same as LastIndexOf(), but takes a predicate instead of a value
        //
        public static int LastIndexOf<T>(this IList<T> list, Predicate<T> pred)
        {
            for (int i = list.Count - 1; i >= 0; i--)
                if (pred(list[i])) return i;
            return -1;
        }

        //
        // Calls func on the paired elements of two IList's of identical sizes
        // Similar to OCaml's List.iter2
        //
        public static void Mash<T, U>(this IList<T> seq1, IList<U> seq2, Action<T, U> func)
        {
            int n1 = seq1.Count;
            int n2 = seq2.Count;

            // Unequal sizes throw before any call to func.
            if (n1 != n2)
                throw new InvalidOperationException("Mash requires lists of equal sizes");

            for (int i = 0; i < n1; i++)
                func(seq1[i], seq2[i]);
        }

        // True if there are more than one element in the IEnumerable e.g. seq.Count > 1
        public static bool Many<T>(this IEnumerable<T> seq)
        {
            // Stops after the second element, so it does not enumerate the whole sequence.
            return seq.Skip(1).Any();
        }

        // Same as seq.OrderByDescending(selector).First(), but returns default if empty
        public static T MaxByOrDefault<T, U>(this IEnumerable<T> source, Func<T, U> selector)
            where U : IComparable<U>
        {
            var first   = true;
            Flux.Except.NullCheck(source, "source");
            T bestElem  = default;
            U highest   = default;

            foreach (var elem in source)
            {
                if (first)
                {
                    bestElem = elem;
                    // Later elements replace the best only when strictly greater, so ties keep the
                    // earliest.
                    highest  = selector(bestElem);
                    first    = false;
                }
                else
                {
                    var val = selector(elem);
                    if (val.CompareTo(highest) > 0)
                    {
                        highest  = val;
                        bestElem = elem;
                    }
                }
            }
            return bestElem;
        }

        //
        // Same as Max(), Min() but returns default for empty sequences instead of throwing
        //
        public static U MaxOrDefault<T, U>(this IEnumerable<T> seq, Func<T, U> selector)
                        where U : IComparable<U>
        {
            U highest = default;
            if (seq != null)
            {
                bool first = true;
                foreach (var elem in seq)
                {
                    var value = selector(elem);
                    // A null sequence or an empty one returns default(U), which is
                    // indistinguishable from a real default value.
                    if (first || value.CompareTo(highest) > 0)
                        highest = value;
                    first = false;
                }
            }
            return highest;
        }

        // Another format
        public static U MinOrDefault<T, U>(this IEnumerable<T> seq, Func<T, U> selector)
                        where U : IComparable<U>
        {
            U lowest = default;
            if (seq != null)
            {
                bool first = true;
                foreach (var elem in seq)
                {
                    var value = selector(elem);
                    if (first || value.CompareTo(lowest) < 0)
                        lowest = value;
                    first = false;
                }
            }
            return lowest;
        }

        /// <summary>
        /// Lazily merges two sorted sequences into one sorted sequence, e.g. {1, 4} and {2, 4, 5}
        /// give {1, 2, 4, 4, 5}. Duplicates are kept.
        /// </summary>
        public static IEnumerable<T> Merge<T>(this IEnumerable<T> seqA, IEnumerable<T> seqB) where T : IComparable<T>
        {
            var enumA = seqA.GetEnumerator();
            var enumB = seqB.GetEnumerator();
            // Bit 1 means A still has a current element and bit 2 means B does; the loop ends when
            // both are exhausted.
            int flags = (enumA.MoveNext() ? 1 : 0) + (enumB.MoveNext() ? 2 : 0);  // A, B

            while (flags != 0)
            {
                bool useA = true;
                switch (flags)
                {
                    case 1: useA = true; break;
                    case 2: useA = false; break;
                    // Ties take from A first, so equal elements keep A before B. Both inputs must
                    // already be sorted ascending for the output to be sorted.
                    case 3: useA = enumA.Current.CompareTo(enumB.Current) <= 0; break;
                }
                yield return useA ? enumA.Current : enumB.Current;
                if (useA && !enumA.MoveNext()) flags &= ~1;         // Remove A
                if (!useA && !enumB.MoveNext()) flags &= ~2;        // Remove B
            }
        }

        //
        // Same as Min() but uses a comparison function instead of a selector
        //
        public static T Min<T>(this IEnumerable<T> input, Comparison<T> comparer)
        {
            bool first = true;
            T lowest   = default;

            foreach (var candidate in input)
            {
                if (first) lowest = candidate;
                else
                {
                    if (comparer(candidate, lowest) < 0)
                        lowest = candidate;
                }
                first = false;
            }

            // Signals an empty sequence rather than returning default.
            if (first) Flux.Except.InvalidOp("Empty sequence");
            return lowest;
        }

        //
        // Same as Min(), but retrns default for empty sequences instead of throwing
        //
        public static T MinOrDefault<T>(this IEnumerable<T> source) where T : IComparable<T>
        {
            var first     = true;
            T bestElem    = default;

            foreach (var elem in source)
            {
                if (first)
                {
                    bestElem = elem;
                    first    = false;
                }
                else
                {
                    // Strict comparison keeps the first of several equal minima.
                    if (elem.CompareTo(bestElem) < 0)
                        bestElem = elem;
                }
            }
            return bestElem;
        }

        //
        // Same as Min(), but returns default for empty sequences instead of throwing
        //
        public static T MinByOrDefault<T, U>(this IEnumerable<T> source, Func<T, U> selector) where U : IComparable<U>
        {
            var first   = true;
            Flux.Except.NullCheck(source, "source");
            T bestElem  = default;
            U lowest    = default;

            foreach (var elem in source)
            {
                if (first)
                {
                    lowest  = selector(bestElem = elem);
                    first   = false;
                }
                else
                {
                    var val = selector(elem);
                    if (val.CompareTo(lowest) < 0)
                    {
                        lowest   = val;
                        bestElem = elem;
                    }
                }
            }
            return bestElem;
        }

        //
        // Returns the index of the least element in a sequence
        //
        public static int MinIndex<T>(this IEnumerable<T> source) where T : IComparable<T>
        {
            int bestIx   = -1;
            int srcIx    = -1;
            T   lowestVal  = default;

            foreach (var elem in source)
            {
                // Index 0 seeds the minimum; an empty sequence returns -1.
                if (++srcIx == 0)
                {
                    lowestVal = elem;
                    bestIx    = 0;
                }
                else if (elem.CompareTo(lowestVal) < 0)
                {
                    lowestVal = elem;
                    bestIx    = srcIx;
                }
            }
            return bestIx;
        }

        //
        // Min_selector can return only double
        //
        public static int MinIndex<T>(this IList<T> source, Func<T, double> selector)
        {
            Flux.Except.NullCheck(source, "source");
            // An empty list is rejected because source[0] seeds the minimum.
            if (source.Count == 0)
                Flux.Except.Argument("source");

            double lowest = selector(source[0]);
            int bestIx = 0;

            for (int i = 1; i < source.Count; i++)
            {
                var val = selector(source[i]);
                // A NaN from the selector never compares lower, so NaN values are never chosen
                // unless at index 0.
                if (val < lowest)
                {
                    lowest = val;
                    bestIx = i;
                }
            }
            return bestIx;
        }

        // Same as In-Place Modulo operation where mod never returns a negative
        public static T Mod<T>(this IList<T> list, int n)
        {
            int count = list.Count;

            // An empty list falls through to the plain indexer
            if (count > 0)
            {
                // Adding count until non-negative maps e.g. n = -1 on a 3-element list to 2, the
                // last element.
                while (n < 0)
                    n += count;

                return list[n % count];
            }
            // With an empty list this indexes directly, so any n raises the list's out-of-range
            // exception.
            return list[n];
        }

        // Like List.Remove(), deletes and returns the item at index n
        public static T Pop<T>(this IList<T> list, int n)
        {
            // A negative n counts from the end, so -1 removes the last item; values below -Count
            // still fail in the indexer.
            if (n < 0) n = list.Count + n;
            var value = list[n];
            list.RemoveAt(n);
            return value;
        }

        // The next item or default 
        public static T NextElemOrDefault<T>(this IList<T> seq, T elem)
        {
            if (seq == null)
                return default;
            int n = seq.IndexOf(elem);
            // The last element and a missing element both give default, as does a null list.
            if (n < 0 || n == (seq.Count - 1))
                return default;
            return seq[n + 1];
        }

        //
        // Returns a sequence along with indices starting from 0
        //
        public static IEnumerable<(T, int)> Numbered<T>(this IEnumerable<T> seq)
        {
            int n = 0;
            foreach (var elem in seq)
                yield return (elem, n++);
        }

        //
        // Inverse function of Exists
        //
        public static bool None<T>(this IEnumerable<T> seq, Predicate<T> condition)
        {
            foreach (var elem in seq)
                if (condition(elem)) return false;
            return true;
        }

        //
        // Returns true if sequence is empty
        //
        public static bool None<T>(this IEnumerable<T> seq)
        {
            return !seq.Any();
        }

        //
        // Converts any sequence to a non-null sequence
        //
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> src) where T : class
        {
            foreach (var elem in src)
            {
                if (elem != null)
                    yield return elem;
            }
        }

        //
        // The prev item or default
        //
        public static T PrevElemOrDefault<T>(this IList<T> seq, T elem)
        {
            if (seq == null)
                return default;
            int n = seq.IndexOf(elem);
            // Position 0 and a missing element both give default.
            if (n <= 0)
                return default;
            return seq[n - 1];
        }

        //
        // Orders a sequence by a key, for example sorting all handles into select handles and non-selected ones
        //
        public static IEnumerable<T> Prioritized<T>(this IEnumerable<T> seq, Predicate<T> func)
        {
            // Both passes enumerate the source and call func twice per element; matching elements
            // come first, each group in input order.
            return  seq.Where(a => func(a)).Concat(
                    seq.Where(a => !func(a)));
        }

        //
        // Returns true if two sequences are equal
        //
        public static bool EQ<T>(this IEnumerable<T> seq1, IEnumerable<T> seq2)
        {
            if (seq1 == null && seq2 == null)  return true;
            if (seq1 != null && seq2 != null)
            {
                // Same reference short-circuits the element comparison.
                if (ReferenceEquals(seq1, seq2))
                    return true;
                return seq1.SequenceEqual(seq2);
            }
            return false;
        }

        // Appends a value to a sequence, skipping a null value and treating a null sequence as empty
        public static IEnumerable<T> SConcat<T>(this IEnumerable<T> seq1, T additional) where T : class
        {
            if (seq1 != null)
                foreach (var item in seq1)
                    yield return item;
            if (additional != null)
                yield return additional;
        }

        //
        // Returns a sequence of operations applied to adjacent elements
        // Example:
        //     { 1, 2, 3, 4 }.SelectPair((a, b) => a * b) == { 2, 6, 12 }
        //
        public static IEnumerable<U> SelectPair<T, U>(this IEnumerable<T> src, Func<T, T, U> selector)
        {
            bool first = true;

            T prev = default;
            foreach (var item in src)
            {
                if (!first)
                    yield return selector(prev, item);
                prev = item;
                first = false;
            }
        }

        // Simple function that does the .NET immutable workaround
        public static IReadOnlyList<T> SetItem<T>(this IReadOnlyList<T> seq, int index, T item)
        {
            // Copies the sequence so the input is not changed; index out of range throws.
            var modifiable = seq.ToList();
            modifiable[index] = item;
            return modifiable;
        }

        //
        // This is the same as SelectPair(), but calls for the last and first pair as well
        //
        public static IEnumerable<U> SelectPairCircular<T, U>(this IEnumerable<T> src, Func<T, T, U> selector)
        {
            bool first = true;
            T prev = default;
            T first_item = default;
            foreach (var item in src)
            {
                if (!first)
                    yield return selector(prev, item);
                else
                    first_item = item;
                prev = item;
                first = false;
            }

            if (!first)
                yield return selector(prev, first_item);
        }

        // Sorts a sequence by the natural order of its elements
        public static IEnumerable<T> Sorted<T>(this IEnumerable<T> seq)
            => seq.OrderBy(a => a);

        // Like a move one forward or backwards in a list of animations, to change their drawing order
        public static bool ShiftItem<T>(this IList<T> list, int n, int delta)
        {
            int m = n + delta;

            // Out-of-range source or target, or a zero delta, leaves the list unchanged and
            // returns false. The items at n and n + delta are swapped, not shifted.
            if (delta == 0 || n < 0 || n >= list.Count || m < 0 || m >= list.Count)
                return false;

            var item = list[n];
            list[n] = list[m];
            list[m] = item;
            return true;
        }

        // Simple in-place swap of two elements
        public static IList<T> Swap<T>(this IList<T> input, int idx1, int idx2)
        {
            var temp = input[idx1];
            input[idx1] = input[idx2];
            input[idx2] = temp;
            return input;
        }

        // Removes each of the given items from the collection
        public static void RemoveRange<T>(this IList<T> collection, IEnumerable<T> toremove)
        {
            foreach (var elem in toremove)
                collection.Remove(elem);
        }

        // Removes all null entries, true if any were removed
        public static bool RemoveNulls<T>(this IList<T> collection) where T : class
        {
            bool removed = false;
            // Iterating backwards keeps unvisited indices valid after each RemoveAt.
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                if (collection[i] == null)
                {
                    collection.RemoveAt(i);
                    removed = true;
                }
            }
            return removed;
        }

        // Removes adjacent duplicate elements
        public static void RemoveDuplicates<T>(this IList<T> collection) where T : IEquatable<T>
        {
            // Only neighbours are compared, so duplicates are removed fully only if equal items
            // are adjacent, e.g. after sorting. A null element throws.
            for (int i = collection.Count - 1; i >= 1; i--)
            {
                if (collection[i].Equals(collection[i - 1]))
                    collection.RemoveAt(i);
            }
        }

        // Removes the elements matching the predicate, true if any were removed
        public static bool RemoveIf<T>(this IList<T> list, Predicate<T> pred)
        {
            int count = list.Count;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (pred(list[i]))
                    list.RemoveAt(i);
            }
            // Comparing counts reports whether anything was removed without tracking each removal.
            return list.Count < count;
        }

        // Keeps only the elements matching the predicate, true if any were removed
        public static bool KeepIf<T>(this IList<T> list, Predicate<T> pred)
        {
            int count = list.Count;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!pred(list[i]))
                    list.RemoveAt(i);
            }
            return list.Count < count;
        }

        // Deletes and returns the first item
        public static T RemoveFirst<T>(this IList<T> list)
        {
            // Throws on an empty list.
            var value = list[0];
            list.RemoveAt(0);
            return value;
        }

        // Deletes and returns the last item
        public static T RemoveLast<T>(this IList<T> list)
        {
            int n = list.Count - 1;
            var value = list[n];
            list.RemoveAt(n);
            return value;
        }

        // Like List.RemoveAt(n), except removes from array instead of collection
        public static T[] RemoveAt<T>(this T[] array, int n)
        {
            // A single-element array yields null rather than an empty array, so callers must
            // handle null.
            if (array.Length == 1)
                return null;
            // Number of elements after index n, which are shifted down one place before the array
            // is shrunk; e.g. length 5, n 1 gives r = 3.
            int r = array.Length - n - 1;
            if (r > 0)
                Array.ConstrainedCopy(array, n + 1, array, n, r);
            // Array.Resize allocates a new array, so the caller must use the returned reference;
            // the array passed in still holds the shifted, longer contents.
            Array.Resize(ref array, array.Length - 1);
            return array;
        }

        // Removes all the elements in rmv from list. Both of which are ordered.
        public static void RemoveOrdered<T>(this IList<T> list, IList<T> rmv)
        {
            // Walking both lists backwards keeps earlier indices valid after RemoveAt and makes
            // each removal shift fewer elements.
            int i = list.Count - 1;             // It is a lot faster to go from the end than from the beginning
            int j = rmv.Count  - 1;

            // Each element of rmv must match, in order, a distinct element of list; a rmv element
            // with no match leaves j above -1 and the method reports an invalid operation after
            // the removals already made.
            for (; i >= 0 && j >= 0; i--)
            {
                if (list[i].Equals(rmv[j]))
                {
                    list.RemoveAt(i);
                    j--;
                }
            }

            if (j != -1)
                Flux.Except.InvalidOp("RemoveOrdered");
        }

        // This is IEnumerable.Reverse() except it works on any IList<T>
        public static IEnumerable<T> Reversed<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
                yield return list[i];
        }

        // This is inplace array reversal which makes no memory allocations except on the stack
        public static void ReverseInPlace<T>(this IList<T> list)
        {
            int l = 0;
            int r = list.Count - 1;
            // Swaps pairs from both ends up to the middle; with an odd count the middle element
            // stays in place.
            int half = (list.Count / 2);
            for (; l < half; l++)
            {
                var item = list[l];
                list[l] = list[r - l];
                list[r - l] = item;
            }
        }

        // In-place circular Roll operation
        public static void Roll<T>(this IList<T> list, int n)
        {
            int count = list.Count;
            var temp = new T[count];

            list.CopyTo(temp, 0);

            for (int i = 0; i < count; i++)
            {
                // Adding count keeps the index non-negative for n down to -count; e.g. count 4, n
                // 1 gives {b, c, d, a}. An n below -count would index out of range.
                list[i] = temp[(i + n + count) % count];
            }
        }

        // Lazy, non-modifying variant of the above
        public static IEnumerable<T> Rolled<T>(this IList<T> list, int n)
        {
            for (int i = 0, c = list.Count; i < c; i++)
                yield return list[((i + n) % c + c) % c];
        }

        // List.ToArray() but for IList non-generic (which can contain nulls)
        public static object[] ToObjArray(this IList list)
        {
            var alist = new List<object>();
            foreach (var elem in list) alist.Add(elem);
            return alist.ToArray();
        }

        // Converts any IEE to a CSV, for example { "hello", "world" } becomes "hello,world"
        public static string ToCSV<T>(this IEnumerable<T> collection, string separator = ",", string quote = "'")
        {
            bool first = true;
            // A null collection gives an empty string.
            if (collection == null) return "";
            var sb  = new System.Text.StringBuilder();
            var sep = separator.Trim();
            foreach (var item in collection)
            {
                if (!first) sb.Append(separator);
                first = false;
                // A null item throws here.
                string value = item.ToString();

                // Quote it if the value contains the separator
                if (!quote.IsBlank())
                {
                    // Existing quote characters are stripped, not escaped, so values containing
                    // the quote lose those characters.
                    if (value.Contains(quote))
                        value = value.Replace(quote, "");

                    // The separator is checked trimmed, so with ", " a value containing a comma is
                    // quoted even though the full separator is not present.
                    if (value.Contains(sep))
                        value = quote + value + quote;
                }
                sb.Append(value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Collapses runs of equal adjacent strings into a count prefix, e.g. {a, a, a, b} gives
        /// "3xa,b".
        /// </summary>
        public static string ToCompactCSV<T>(this IEnumerable<T> collection)
        {
            var strs = collection.Select(a => a.ToString()).ToList();
            var res = new List<string>();
            int n = strs.Count;

            for (int start = 0; start < n; start++)
            {
                int i = start + 1;
                while (i < n && strs[i] == strs[start]) i++;

                string value = strs[start];
                if (i > start + 1)
                    value = $"{i - start}x{value}";
                res.Add(value);
                // Jumps past the run; the loop increment then lands on the first differing item.
                start = i - 1;
            }

            // Uses the default separator and quote, so values containing a comma are quoted.
            return res.ToCSV();
        }

        // Converts a .NET list or array to an immutable variant
        public static ImmutableArray<T> ToIArray<T>(this IEnumerable<T> seq)
        {
            if (seq == null)
                return default;
            // A null sequence gives a default ImmutableArray, whose IsDefault is true.
            return ImmutableArray.CreateRange(seq);
        }

        public static ImmutableArray<U> ToIArray<T, U>(this IEnumerable<T> seq, Func<T, U> selector)
        {
            if (seq == null)
                return default;
            return seq.Select(selector).ToIArray();
        }

        public static ImmutableArray<T> ToIArray<T>(this T[] seq)
        {
            if (seq == null)
                return default;
            return ImmutableArray.Create(seq);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ImmutableArray<T> ToIArrayFast<T>(this T[] array)
        {
            // Reinterprets the array reference as an ImmutableArray without copying, so the result
            // shares storage with the array; any later write to the array shows through the
            // immutable view.
            return Unsafe.As<T[], ImmutableArray<T>>(ref array);
        }

        public static T[] ToArrayFast<T>(this ImmutableArray<T> array)
        {
            // Returns the backing array of the ImmutableArray without copying; writing to the
            // result changes the contents seen through the immutable value. A default
            // ImmutableArray gives null.
            return Unsafe.As<ImmutableArray<T>, T[]>(ref array);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ImmutableArray<U> ToIArrayFast<T, U>(this T[] array)
        {
            // Reinterprets the storage as ImmutableArray<U> with no element conversion; the bits
            // of each T are read as a U, so this only gives meaningful values where T and U share
            // one layout.
            return Unsafe.As<T[], ImmutableArray<U>>(ref array);
        }

        // Converts a .NET dictionary to an IMMUTABLE variant
        public static ImmutableDictionary<TKey, TValue> ToIDictionary<TKey, TValue>(this Dictionary<TKey, TValue> dict)
        {
            // A null dictionary gives null.
            if (dict == null)
                return null;
            return ImmutableDictionary.CreateRange(dict);
        }

        //
        // Bounding box of all the polylines
        //
        public static Bound2 Bound(this IEnumerable<Pline> plines)
        {
            // Starts empty so the union covers only the given polylines; no polylines give
            // Bound2.Empty.
            Bound2 res = Bound2.Empty;

            foreach (var pline in plines)
                res.Union(pline.Bound);
            return res;
        }
    }
}
