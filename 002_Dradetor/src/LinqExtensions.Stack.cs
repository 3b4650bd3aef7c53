namespace Dradetor
{
    public static partial class LinqExtensions
    {
        /// <summary>Removes and returns the last item (the list used as a stack).</summary>
        public static T Pop<T>(this IList<T> list) => list.Pop(-1);

        /// <summary>The items by their key (a later duplicate key wins).</summary>
        public static Dictionary<T1, T0> ToDict<T0, T1>(this IEnumerable<T0> source, Func<T0, T1> fnKey, IEqualityComparer<T1> comparer = null)
            => source.ToDict(fnKey, x => x, comparer);

        /// <summary>The selected values of the items, without the nulls.</summary>
        public static IEnumerable<R> NonNull<T, R>(this IEnumerable<T> src, Func<T, R> fnSelect) where R : class
            => src.Select(fnSelect).NonNull();
    }
}
