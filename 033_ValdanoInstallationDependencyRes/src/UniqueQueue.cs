using System.Collections.Generic;

namespace Valdano.Installation.DependencyResolver.SatSolver
{
	/// <summary>A FIFO queue that holds each item at most once; enqueueing a queued item does nothing.</summary>
	internal sealed class UniqueQueue<T>
	{
		private readonly Queue<T> queue = new Queue<T>();
		private readonly HashSet<T> members = new HashSet<T>();

		public int Count => queue.Count;

		public void Enqueue(T item)
		{
			if (members.Add(item))
				queue.Enqueue(item);
		}

		public T Dequeue()
		{
			var item = queue.Dequeue();
			members.Remove(item);
			return item;
		}

		public void Clear()
		{
			queue.Clear();
			members.Clear();
		}
	}
}
