/*
 * Min-priority queue kept as a binary heap in a List, with the smallest item by CompareTo at index
 * 0. Add sifts a new item up; Next moves the last item to the front and sifts it down. Both treat
 * i/2 as the parent of i and 2p, 2p+1 as the children of p, so index 0 has index 1 as its only
 * real child.
 */
namespace Atom
{
    using System;
    using System.Collections.Generic;

    public class PriorityQueue<T> where T : IComparable<T>
    {
        /// <summary>
        /// Clear the queue
        /// </summary>
        public void Clear()
        {
            mData.Clear();
        }

        /// <summary>
        /// Add a bunch of items.
        /// </summary>
        /// <param name="items"></param>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
                this.Add(item);
        }

        /// <summary>
        /// Add an item to the queue
        /// </summary>
        /// <param name="item"></param>
        public void Add(T item)
        {
            int childPos = mData.Count;
            mData.Add(item);

            // Sifts up and stops on a tie, so equal items keep no guaranteed order. Example:
            // adding 3 after 5 puts 3 at index 1, whose parent is 0, so the two swap.
            while (childPos != 0) {
                int parentPos = childPos / 2;

                if (mData[childPos].CompareTo(mData[parentPos]) >= 0)
                    break;

                T tmp = mData[childPos];
                mData[childPos] = mData[parentPos];
                mData[parentPos] = tmp;

                childPos = parentPos;
            }
        }

        /// <summary>
        /// Return the number of items in the queue
        /// </summary>
        public int Count
        {
            get { return mData.Count; }
        }

        /// <summary>
        /// Return whether the queue is empty
        /// </summary>
        public bool Empty
        {
            get { return mData.Count == 0; }
        }

        /// <summary>
        /// Return the item in front of the queue (without removing it)
        /// </summary>
        public T Peek()
        {
            // The List indexer throws ArgumentOutOfRangeException when the queue is empty.
            return mData[0];
        }

        /// <summary>
        /// Remove the item at the front of the queue and return it
        /// </summary>
        public T Next()
        {
            // An empty queue throws here. With one item, count is 0, so the item is removed and
            // the sift-down loop is skipped.
            T result = mData[0];
            int count = mData.Count - 1;

            mData[0] = mData[count];
            mData.RemoveAt(count);

            int parentPos = 0;
            while (parentPos * 2 < count) {
                // At parentPos 0, jr is 0 itself and jl is 1, which matches the parent rule in
                // Add. jr then moves to the smaller existing child, and the loop stops once the
                // moved item is no larger than that child.
                int jr = parentPos * 2, jl = jr + 1;

                if (jl < count && mData[jl].CompareTo(mData[jr]) < 0)
                    jr++;

                if (mData[parentPos].CompareTo(mData[jr]) <= 0)
                    break;

                T tmp = mData[parentPos];
                mData[parentPos] = mData[jr];
                mData[jr] = tmp;

                parentPos = jr;
            }

            return result;
        }

        private List<T> mData = new List<T>();
    }
}
