/*
 * Supplies items in ranges: FetchCount returns an int and takes a cache-reset flag that defaults
 * to true, FetchRange takes an offset and a count, and ItemsFetched carries a fetched list.
 */
using System;
using System.Collections.Generic;

namespace Dradetor
{
    public interface IItemsProvider<T>
    {
        int FetchCount(bool iResetCache = true);
        IList<T> FetchRange(int offset, int count);
        event Action<IList<T>> ItemsFetched;
    }
}
