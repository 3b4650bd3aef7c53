/*
 * Generic helpers for sequences, lists, arrays, sets and strings. Most methods walk their input
 * once in a plain loop and either act on each element, return an index or item, or build a new
 * collection. The list methods that remove items go from the last index down, so removals do not
 * shift elements still to be visited. Methods written with yield return are lazy: nothing runs
 * until the result is enumerated, and each new enumeration runs them again. Empty-sequence errors
 * are reported through Except.InvalidOp or Except.Argument rather than thrown here.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Dradetor
{
    public static partial class LinqExtensions
    {
        #region Generic Extension Methods

        /// <summary>
        /// Appends the arguments in the order given, so list.AddM(a, b) adds a and then b.
        /// </summary>
        public static void AddM<T>(this IList<T> list, params T[] array)
        {
            foreach (var elem in array)
                list.Add(elem);
        }

        public static void AddRange<T>(this ICollection<T> set, IEnumerable<T> list)
        {
            foreach (var item in list)
                set.Add(item);
        }

        /// <summary>
        /// Returns true if at least one item was present and removed; items that were not in the
        /// set leave the flag unchanged.
        /// </summary>
        public static bool RemoveRange<T>(this HashSet<T> hashset, IEnumerable<T> list)
        {
            var change = false;
            foreach (var item in list)
                change |= hashset.Remove(item);
            return change;
        }

        public static bool AnyTrue(this IEnumerable<bool> seq)
        {
            foreach (var bb in seq)
                if (bb)
                    return true;
            return false;
        }

        // Version of Cartesian product using extension functions
        public static IEnumerable<V> Cartesian<T,U,V>(this IEnumerable<T> seq1, IEnumerable<U> seq2, Func<T,U,V> func)
        { 
            foreach (var t in seq1)
				foreach(var u in seq2)
                    yield return func(t,u); 
        }

        public static bool ContainsIC(this IEnumerable<string> list, string str)
        {
            foreach (string s in list)
                if (s.EqualsIC(str))
                    return true;
            return false;
        }

        // Enumerate the elements of a 2d array
        public static IEnumerable<T> Enum<T>(this T[,] array)
        {
            // Row by row, with the last index varying fastest: for a 2x2 array the order is [0,0],
            // [0,1], [1,0], [1,1].
            for (int i = 0, max1 = array.GetLength(0); i < max1; i++)
                for (int j = 0, max2 = array.GetLength(1); j < max2; j++)
                    yield return array[i, j];
        }

        /// <summary>
        /// Returns the last element, so it needs at least one; an empty list is indexed at -1.
        /// </summary>
        public static T Final<T>(this IList<T> list) => list[list.Count - 1];

        // Iterate the elements of a collection, with easy access to the index for each item
        public static void For<T>(this ICollection<T> collection, Action<int> action)
        {
            for (int i = 0; i < collection.Count; i++)
                action(i);
        }

        // Iterate the elements of a collection
        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> pred)
        {
            foreach (T item in collection)
                pred(item);
        }

        /// <summary>
        /// Calls action on each adjacent pair, so [a,b,c] gives (a,b) then (b,c); with fewer than
        /// two elements it is never called.
        /// </summary>
        public static void ForEachPair<T>(this IEnumerable<T> src, Action<T,T> action)
        { 
            bool first = true;
            T prev = default(T);
            foreach (T next in src)
            {
                if (!first)
                    action(prev, next);
                prev = next;
                first = false;
            }
        }

        /// <summary>
        /// Like ForEachPair but also closes the ring with (last, first): [a,b,c] gives (a,b),
        /// (b,c), (c,a), and a single element x gives (x,x).
        /// </summary>
        public static void ForEachPairCircular<T>(this IEnumerable<T> src, Action<T,T> action)
        { 
            bool first = true;
            T prev = default(T);
            // Holds the first element so the closing pair can be made after the loop.
            T zero = default(T);
            foreach (T next in src)
            {
                if (!first)
                    action(prev, next);
                else
                    zero = next;
                prev = next;
                first = false;
            }
            // Skipped for an empty sequence, so no pair is made from default values.
            if (!first)
				action(prev, zero);
        }

        /// <summary>
        /// Product of every dimension length, e.g. 6 for a 2x3 array.
        /// </summary>
        public static int GetElemCount(this Array array)
        {
            int nCount = 1;
            for (int i = 0; i < array.Rank; i++) 
                nCount *= array.GetLength(i);
            return nCount;
        }

        /// <summary>
        /// Turns a flat index n into one index per dimension, with dimension 0 varying fastest. For
        /// a 2x3 array and n = 4: idx[0] = 4 % 2 = 0 and n becomes 2, then idx[1] = 2 % 3 = 2. idx
        /// must have at least Rank entries.
        /// </summary>
        public static void GetSplitIndices(this Array array, int n, int[] idx)
        {
            for (int i = 0; i < array.Rank ; i++)
            {
				int m = array.GetLength(i);
                idx[i] = n % m;
                n /= m;
			}
        }

        #endregion

        #region Extensions for IList<T> 

        // With an empty set, returns -1.

        public static int IndexOf<T>(this T[] array, T item) => ((IList<T>)array).IndexOf(item);

        // Like IList<T>.IndexOf, but with reference equality instead of equality comparer
        public static int IndexOf<T>(this IReadOnlyList<T> list, T item) where T : class
        {
            for (int i = 0, max = list.Count ; i < max ; i++)
                if (list[i] ==item)
                    return i;
            return -1;
        }

        // Version of normal IndexOf that takes a predicate.
        // With an empty list, it returns -1.
        public static int IndexOf<T>(this IList<T> list, Predicate<T> pred)
        {
            for (int i = 0; i < list.Count; i++)
                if (pred(list[i]))
                    return i;
            return -1;
        }

        // Is every item in the small set also in the big set?
        public static bool IsSupersetOf<T>(this IEnumerable<T> bigSet, IEnumerable<T> smallSet)
        {
            foreach(var element in smallSet)
                if (!bigSet.Contains(element))
                    return false;
            return true;
        }

        // Does sequence1 intersect sequence2
        public static bool Intersects<T>(this IEnumerable<T> seq1, ICollection<T> seq2) => seq1.Any(seq2.Contains);

        // Is a set null or empty? - more efficient than Count() etc.
        public static bool IsBlank<T>(this IEnumerable<T> coll)
        {
            if (coll == null)
                return true;
            // Uses Count when it is available, so the collection is not enumerated.
            if (coll is ICollection<T> list)
                return list.Count == 0;
            return !coll.Any(); // Enumerable.Any()
        }

        // Trim off any dangling double-quote, possibly with stuff following it
        public static string TrimDQ(this string s)
        {
            // Only strings that end with a quote are changed. For "abc"x" the leading quotes are
            // removed to give abc"x", the first quote is at index 3, text follows it, so the
            // result is abc". For "abc" the quote is the last character, and the input is returned
            // unchanged with its leading quote.
            if (s.EndsWith("\""))
            {
                var st = s.TrimStart('"');
                var n = st.IndexOf('"');
                if ((n >= 0) && (st.Substring(n).Length > 1))  // if stuff follows the close quote, trim it
                    s = st.Substring(0, n + 1);
            }
            return s;
        }

        // Returns -1 if no matching items are found.  The search is performed backwards.
        public static int LastIndexOf<T>(this IList<T> list, Predicate<T> pred)
        {
            for(int  i = list.Count - 1 ; i >= 0 ; i--)
                if (pred(list[i]))
                    return i;
            return -1;
        }

        /// <summary>
        /// Returns the first item with the greatest key, because later items replace it only when
        /// their key is strictly greater. On an empty sequence it returns default(T) when
        /// returnDefaultIfEmpty is set, and otherwise reports through Except.InvalidOp.
        /// </summary>
        public static T MaxBy<T, U>(this IEnumerable<T> source, Func<T, U> selector, bool returnDefaultIfEmpty=false)
            where U : IComparable<U>
        {
            bool empty = true;
            Except.NullCheck(source, "source");

            T maxT = default(T);
            U maxU = default(U);

            foreach (T item in source) 
            {
                if (empty) 
                {
                    maxT = item;
                    maxU = selector(maxT);
                    empty = false;
                }  
                else
                {
                    U candidateU = selector(item);
                    if (candidateU.CompareTo(maxU) > 0) 
                    {
                        maxU = candidateU;
                        maxT = item;
                    } // if
                } // else
            }  // foreach

            if (empty && !returnDefaultIfEmpty)
                Except.InvalidOp("Empty sequence");
            return maxT;
        }
  

        // Merge two sorted IEnumerables into one big sorted IEnumerable
        // Use enumerators to avoid incremental copying 
        public static IEnumerable<T> Merge<T>(this IEnumerable<T> seqA, IEnumerable<T> seqB) 
            where T : IComparable<T>
        {
            var enumA = seqA.GetEnumerator();
            var enumB = seqB.GetEnumerator();
            // Bit 1 means A has a current element and bit 2 means B has one; the loop ends when
            // both bits are cleared.
            int flags = (enumA.MoveNext() ? 1 : 0) + (enumB.MoveNext() ? 2 : 0);
            while (flags != 0) 
            {
                // Case 1 (only A left) keeps this default of true, so A is drained.
                bool seqAIsSmaller = true;
                switch (flags) 
                { 
                    case 2: // There are no more elements in A, so just finish up enumerating B
                        seqAIsSmaller = false;
                        break;
                    case 3: // Both A and B have elements, so compare them to decide which goes first
                        seqAIsSmaller = enumA.Current.CompareTo(enumB.Current) <= 0;
                        break;
                } // switch
                // Move 
                if (seqAIsSmaller) 
                {
                    yield return enumA.Current;
                    if (!enumA.MoveNext())
                        flags &= ~1;
                } 
                else 
                { 
                    yield return enumB.Current;
                    if (!enumB.MoveNext())
                        flags &= ~2;
                } // else
            }  // while
        }

        // Find the min element in input, using the passed-in comparer rather than the default
        public static T Min<T>(this IEnumerable<T> input, Comparison<T> comparer)
        {
            bool empty = true;
            T minItem = default(T);
            foreach (T item in input)
            {
                if (empty) {
                    minItem = item;
                    empty = false;
                }
                else if (comparer(item, minItem) < 0) {
                   minItem = item;
                }
            }
            if (empty)
                Except.InvalidOp("Empty sequence");
            return minItem;
        }

        /// <summary>
        /// Same scan as MinBy, but an empty sequence gives default(T) instead of an error.
        /// </summary>
        public static T MinByOrDefault<T, U>(this IEnumerable<T> source, Func<T, U> selector) where U : IComparable<U>
        {
            bool empty = true;
            Except.NullCheck(source, "source");

            T minT = default(T);
            U minU = default(U);

            foreach (T item in source) {
                if (empty) {
                    minU = selector(minT = item);
                    empty = false;
                } else {
                    U candidateU = selector(item);
                    if (candidateU.CompareTo(minU) < 0) {
                        minU = candidateU;
                        minT = item;
                    } // if
                } // else
            }  // foreach
            return minT;
        }

        public static T MinBy<T, U>(this IEnumerable<T> source, Func<T, U> selector) where U : IComparable<U>
        {
            bool empty = true;
            Except.NullCheck(source,"source");

            T minT = default(T);
            U minU = default(U);

            foreach (T item in source) {
                if (empty) {
                    minU = selector(minT = item);
                    empty = false;
                } else {
                    U candidateU = selector(item);
                    if (candidateU.CompareTo(minU) < 0) {
                        minU = candidateU;
                        minT = item;
                    } // if
                } // else
            }  // foreach

            if (empty)
                Except.InvalidOp("Empty sequence");
            return minT;
        }

        /// <summary>
        /// Returns -1 for an empty sequence and the first index on ties; e.g. [3,1,1] gives 1.
        /// </summary>
        public static int MinIndex<T>(this IEnumerable<T> source) where T : IComparable<T>
        {
            int minIdx = -1;
            int candIdx = -1;
            T minItem = default(T);

            foreach (T item in source) {
                // candIdx becomes 0 on the first item, which seeds the minimum.
                if (++candIdx == 0) {
                    minItem = item;
                    minIdx = 0;
                } else 
                    if (item.CompareTo(minItem) < 0) 
                    {
                        minItem = item;
                        minIdx = candIdx;
                    } // if
            }  // foreach

            return minIdx;
        }

        /// <summary>
        /// An empty list is reported through Except.Argument; the selector is called once per
        /// element.
        /// </summary>
        public static int MinIndex<T>(this IList<T> source, Func<T, double> selector)
        {
            Except.NullCheck(source,"source");
            if (source.Count == 0)
                Except.Argument("source");

            var minVal = selector(source[0]);
            int minIdx = 0;
            for (int i = 1 ; i < source.Count ; i++) {
                double val = selector(source[i]);
                if (val < minVal) {
                    minVal = val;
                    minIdx = i;
                } // if
            }  // for

            return minIdx;
        }

        /// <summary>
        /// Wraps negative and out-of-range indices, so for a list of 3, Mod(-1) gives the last item
        /// and Mod(4) gives the item at 1. With an empty list n is used unchanged.
        /// </summary>
        public static T Mod<T>(this IList<T> list, int n)
        { int nMax = list.Count;
            if (nMax > 0)
            {
                while (n < 0)
                    n += nMax;
                return list[n % nMax];
            }
            return list[n];
        }

        /// <summary>
        /// The call below resolves to IList&lt;T&gt;.IndexOf, so items are matched by default
        /// equality.
        /// </summary>
        public static T NextOrDefault<T>(this IList<T> list, T item, int offset)
        { 
            if (list.IsBlank())
                return default(T);

            // select the item at the given offset from the current one, wrapping around
            var current = list.IndexOf(item);
            if (current < 0)
                return list.FirstOrDefault(); // current not found, returns the first
            // Adding Count keeps the sum non-negative for offsets down to -Count: with 4 items,
            // current 3 and offset 1 this gives (3+4+1)%4 = 0, which wraps to the first item.
            current = (current + list.Count + offset) % list.Count;
            return list[current];
        }

        /// <summary>
        /// A negative n counts from the end, so Pop(-1) removes and returns the last item.
        /// </summary>
        public static T Pop<T>(this IList<T> list, int n) 
        { 
            if (n < 0)
                n = list.Count + n;
            T item = list[n];
            list.RemoveAt(n);
            return item;
        }

        // Copies only non-null items
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> src) where T : class
        {
            foreach (var item in src)
                if (item is not null)
                    yield return item;
        }

        /// <summary>
        /// A null seq1 is treated as empty and a null additional is not yielded.
        /// </summary>
        public static IEnumerable<T> SConcat<T>(this IEnumerable<T> seq1, T additional) where T : class
        {
            if (seq1 != null)
                foreach (var element in seq1)
                    yield return element;
            if (additional is not null)
                yield return additional;
        }

        public static IEnumerable<U> SelectPair<T, U>(this IEnumerable<T> src, Func<T, T, U> selector)
        { 
            bool first = true;
            T prev = default(T);
            foreach (var next in src)
            {
                if (!first)
                    yield return selector(prev, next);
                prev = next;
                first = false;
            }
        }

        /// <summary>
        /// Lazy form of ForEachPairCircular: [a,b,c] yields f(a,b), f(b,c), f(c,a).
        /// </summary>
        public static IEnumerable<U> SelectPairCircular<T, U>(this IEnumerable<T> src, Func<T, T, U> selector)
        { 
            bool first = true;
            T prev = default(T);
            T zero = default(T);
            foreach (var next in src)
            {
                if (!first)
                    yield return selector(prev, next);
                else
                    zero = next;
                prev = next;
                first = false;
            }
            if (!first)
				yield return selector(prev, zero);
        }

        // Shift an item in an indexible container left or right - possible too slow for a large array
        // Returns true if a shift was made, false if there is nothing to do
        public static bool ShiftItem<T>(this IList<T> list, int n, int delta) 
        { 
            int m = n + delta;
            if ((delta == 0) || (n < 0) || (n >= list.Count) || (m < 0) || (m >= list.Count))
                return false;
            var item = list[n];
            list[n] = list[m];
            list[m] = item;
            return true;
        }

        // Enumerate in order (like ordered-by), Comparable elements
        public static IEnumerable<T> Sorted<T>(this IEnumerable<T> seq) => seq.OrderBy(a=>a);

        // Swap two items in an IList and return the IList
        public static IList<T> Swap<T>(this IList<T> input, int idx1, int idx2)
        {
            T val = input[idx1];
            input[idx1] = input[idx2];
            input[idx2] = val;
            return input;
        }

        /// <summary>
        /// Removes one matching occurrence for each entry in toremove, so listing an item twice
        /// removes two copies.
        /// </summary>
        public static bool RemoveRange<T>(this IList<T> collection, IEnumerable<T> toremove)
        {
            var change = false;
            foreach (var item in toremove)
                change |= collection.Remove(item);
            return change;
        }

        // Remove any duplicates in a sorted list (not an assert: sorted lists have repeats clumped)
        public static void RemoveDuplicates<T>(this IList<T> collection) where T : IEquatable<T>
        {
            for (int i = collection.Count - 1; i >= 1; i--)
                if (collection[i].Equals(collection[i - 1]))
                    collection.RemoveAt(i);
        }

        // Remove any duplicates in an unsorted list
        public static void RemoveDuplicatesUnordered<T>(this IList<T> list) where T : class
        {
            for (int i = list.Count - 1 ; i >= 1 ; i--)
                for (int j = i - 1 ; j >= 0 ; j--)
                    if (list[i] == list[j])
                    {
                        list.RemoveAt(i);
                        break;
                    }
        }

        public static bool RemoveIf<T>(this IList<T> list, Predicate<T> pred)
        {
            bool change = false;
            for (int i = list.Count - 1; i >= 0; i--)
                if (pred(list[i]))
                {
                    list.RemoveAt(i);
                    change = true;
                }
            return change;
        }

        /// <summary>
        /// Needs at least one element; on a List&lt;T&gt;, RemoveAt(0) shifts every remaining item
        /// down.
        /// </summary>
        public static T RemoveFirst<T>(this IList<T> list)
        {
            var val = list[0];
            list.RemoveAt(0);
            return val;
        }

        public static T RemoveLast<T>(this IList<T> list)
        {
            int n = list.Count - 1;
            var val = list[n];
            list.RemoveAt(n);
            return val;
        }

        // Remove the last occurence of the object, and return whether we removed it.
        public static bool RemoveLast<T>(this IList<T> list, T rmv)
        {
            int i = list.Count - 1;
            bool found = false;
            for ( ; i >= 0 ; i--)
                if (list[i].Equals(rmv)) {
                    list.RemoveAt(i);
                    found = true;
                    break;
                } // if
            return found;
        }

        /// <summary>
        /// Returns null when the array has exactly one element. Otherwise the tail is copied left
        /// within the caller's array, and then Array.Resize makes a shorter copy. For [a,b,c,d] and
        /// n = 1 the caller's array becomes [a,c,d,d], and the returned array is [a,c,d].
        /// </summary>
        public static T[] RemoveAt<T>(this T[] array, int n)
        {
            if (array.Length == 1)
                return null;
            int len = array.Length - n - 1;
            if (len > 0)
                Array.ConstrainedCopy(array, n + 1, array, n, len);
            Array.Resize(ref array, array.Length - 1);
            return array;
        }

        // Remove one ordered sequence from another - no error checking
        public static void RemoveOrdered<T>(this IList<T> list, IList<T> rmv)
        {
            // Walks both lists from their ends, so each rmv element must appear in list in the
            // same relative order; a leftover rmv element is reported through Except.InvalidOp.
            int i = list.Count - 1;
            int j = rmv.Count - 1;
            for ( ; (i >= 0) && (j >= 0) ; i--)
                if (list[i].Equals(rmv[j]) ) 
                {
                    list.RemoveAt(i);
                    j--;
                } // if
            if (j != -1)
                Dradetor.Except.InvalidOp("RemoveOrdered");
        }

        // Enumerate an IList<T> backwards
        public static IEnumerable<T> Reversed<T>(this IList<T> list)
        { 
            for (int i = list.Count - 1 ; i >= 0 ; i--) 
                yield return list[i];
        }

        public static void ReverseInPlace<T>(this IList<T> list)
        {
            // Swaps index left with index Count-1-left for the first half; with 5 items the pairs
            // are (0,4) and (1,3), and the middle item stays put.
            for (int left = 0, right = list.Count - 1, n = list.Count / 2  ; left < n  ; left++)
            {
                var tmp = list[left];
                list[left] = list[right - left];
                list[right - left] = tmp;
            }
        }

        /// <summary>
        /// Rotates left by n through a copy of the list: n = 1 turns [a,b,c] into [b,c,a]. Adding m
        /// keeps the index non-negative for n down to -m.
        /// </summary>
        public static void Roll<T>(this IList<T> list, int n)
        { int m = list.Count;
            var arr = new T[m];
            list.CopyTo(arr, 0);
            for (int i = 0 ; i < m ; i++)
                list[i] = arr[(i + n + m) % m];
        }

        /// <summary>
        /// Lazy form of Roll that leaves the list unchanged.
        /// </summary>
        public static IEnumerable<T> Rolled<T>(this IList<T> list, int n)
        { int m = list.Count;
            for (int i = 0 ; i < m; i++)
                yield return list[(i + n + m) % m];
        }

        // This can be fooled by repeats, but that shouldn't be a real issue.
        public static bool SameContents<T>(this IList<T> list1, IList<T> list2)
        {
            // Compares counts and checks that each item of list1 is in list2, so [a,a,b] and
            // [a,b,b] still count as equal.
            if (list1.Count != list2.Count)
                return false;
			return list1.All(list2.Contains);
        }

        #endregion
        #region Converting collections

        // Enumerable to Dictionary, safe with Linq
        public static Dictionary<T1, T2> ToDict<T0, T1, T2>(this IEnumerable<T0> source,
                                   Func<T0, T1> fnKey, 
                                   Func<T0, T2> fnVal, 
                                   IEqualityComparer<T1> comparer = null)
        {
            if (source == null)
                return null;

            // Presizes from the non-generic ICollection count when there is one, else 8.
            int capacity = 8;
            if (source is ICollection col)
                capacity = col.Count;

            Dictionary<T1, T2> dict = comparer is null
                ? new Dictionary<T1, T2>(capacity) 
                : new Dictionary<T1, T2>(capacity, comparer);
            // Assigns through the indexer, so a repeated key keeps the last value instead of
            // throwing.
            foreach (T0 item in source)
                dict[fnKey(item)] = fnVal(item);
            return dict;
        }

        public static object[] ToObjArray(this IList list)
        { 
            var lo = new List<object>();
            foreach (var x in list)
                lo.Add(x);
            return lo.ToArray();
        }

        /// <summary>
        /// Pads with default(T) up to nElemCount but never shortens, so [1,2] padded to 4 gives
        /// [1,2,0,0].
        /// </summary>
        public static List<T> ToList<T>(this IEnumerable<T> collection, int nElemCount)
        { var list = collection.ToList();
            while (list.Count < nElemCount)
                list.Add(default(T));
            return list;
        }

        public static string ToCSV<T>(this IEnumerable<T> collection, string separator=",", string quote="\"")
        { bool first = true;
            if (collection == null)
                return "";

            var sb = new StringBuilder();
            // The separator is trimmed only to test values, so ", " separates items but a value is
            // quoted when it contains ",". An all-whitespace separator trims to "", which every
            // value contains, so every value is quoted.
            string realSep = separator.Trim();

            foreach (T o in collection) 
            { 
                if (!first)
                    sb.Append(separator);
                first = false;
                // A null element becomes an empty field.
                string verbatim = o?.ToString() ?? "";
                if (verbatim.Contains(realSep) || verbatim.Contains(quote)) 
                    verbatim = quote + verbatim + quote;
                sb.Append(verbatim);
            } // foreach

            return sb.ToString();
        }
 
        // List to HashSet
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> sequence)
        {
            var hash = new HashSet<T>();
            foreach (var obj in sequence)
                hash.Add(obj);
            return hash;
        }

        #endregion
    }  
}
