/*
 * Keeps a handler informed about the items of an AList that pass an optional filter. The
 * constructor hooks the list's Changed event and the property watch of each passing item. List
 * adds and removes attach or detach that watch and report ItemAdded or ItemRemoved. Each property
 * change of a watched item reaches the same handler.
 */
using System;

namespace Flux
{
	public class AListWatcher<T> where T : INotifyPropChanged
	{
		private Predicate<T>? mFilter;
		private Action<T, EProp> mHandler;
		private AList<T> mList;

		public AListWatcher(AList<T> list, Action<T, EProp> handler, Predicate<T>? filter = null)
		{
			mList = list;
			mHandler = handler;
			mFilter = filter;

			mList.Changed += OnListChanged;
			foreach (var item in mList) if (Passed(item)) item.PWatch(OnPropChanged);
		}

		/// <summary>
		/// A null filter lets every item through.
		/// </summary>
		private bool Passed(T item) => mFilter == null || mFilter(item);

		private void OnListChanged(object sender, AListEventArgs e)
		{
			switch (e.Action)
			{
				case AListAction.Add:
					var item = mList[e.Index];
					if (Passed(item))
					{
						item.PWatch(OnPropChanged);
						mHandler(item, EProp.ItemAdded);
					}
					break;

				case AListAction.Remove:
					item = mList[e.Index];
					if (Passed(item))
					{
						item.PUnwatch(OnPropChanged);
						mHandler(item, EProp.ItemRemoved);
					}
					break;

				default:
					break;
			}
		}

		private void OnPropChanged(object sender, EProp prop) => mHandler((T) sender, prop);
	}
}
