/*
 * Adds an item to a collection only when the condition is true.
 */
namespace Flux;

public static class CollectionExtensions
{
    public static void Add<T>(this ICollection<T> coll, T item, bool condition)
    {
        if (condition) {
            coll.Add(item);
        }
    }
}
