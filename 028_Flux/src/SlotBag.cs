/*
 * Stores items in numbered slots and records each item's slot number on the item itself through
 * the getter and setter delegates, with 0 meaning "not in the bag". Slot 0 holds a default
 * placeholder so no item is given it, and freed slots are reused before the list grows.
 */
using System;
using System.Collections.Generic;

namespace Flux;

public class SlotBag<T>
{
	private readonly Action<T, UInt16>					mSetter;
	private readonly Func<T, UInt16>					mGetter;
	private readonly List<T>							mData = [];
	private readonly List<UInt16>						mFree = [];

	public					SlotBag(Func<T, UInt16> getter, Action<T, UInt16> setter)
	{
		mData.Add(default!);
		mSetter = setter;
		mGetter = getter;
	}

	public T				this[int index] => mData[index];
	/// <summary>
	/// Count includes slot 0 and any empty freed slots.
	/// </summary>
	public int				Count			=> mData.Count;

	public void				Add(T value)
	{
		UInt16 index = mGetter(value);
		if (index != 0) Except.Argument(nameof(value));

		if (mFree.Count > 0)
		{
			int lastIndex = mFree.Count-1;
			index = mFree.Pop(lastIndex);

			mData[index] = value;
		}
		else
		{
			index = (UInt16) mData.Count;
			mData.Add(value);
		}

		mSetter(value, index);
	}

	public void				Remove(T value)
	{
		UInt16 index = mGetter(value);
		if (index == 0) Except.Argument(nameof(value));

		mSetter(value, 0);
		mFree.Add(index);
		mData[index] = default!;
	}
}
