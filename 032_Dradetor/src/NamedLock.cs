/*
 * Hands out one ReaderWriterLockSlim per name from a concurrent dictionary and creates each lock
 * on first use. Reader and Writer enter the lock through Enter, and on Dispose they exit it and
 * call TryRemove, which drops the entry once nobody holds it or waits on it. Enter checks again
 * after blocking, because the entry may have been removed or replaced while the caller waited. The
 * Safe* helpers run a delegate inside the matching lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Dradetor
{
	public class NamedLock
	{
		readonly ConcurrentDictionary<string, ReaderWriterLockSlim> mLocks = new ConcurrentDictionary<string, ReaderWriterLockSlim>();

		/// <summary>
		/// A new ReaderWriterLockSlim is built on every call. GetOrAdd discards it whenever the
		/// name is already present.
		/// </summary>
		public ReaderWriterLockSlim Get(string name) => mLocks.GetOrAdd(name, new ReaderWriterLockSlim());

		public IDisposable AcquireRead(string name) => new Reader(name, this);
		public IDisposable AcquireWrite(string name) => new Writer(name, this);

		public void TryRemove(string name)
		{
			if (mLocks.TryGetValue(name, out var l))
			{
				// These properties refer only to the calling thread's own holds.
				if (l.IsReadLockHeld || l.IsWriteLockHeld)
					return;
				// Taking the write lock with a zero timeout proves that no other thread holds it.
				// While this thread holds it, no one can enter.
				if (l.WaitingReadCount > 0 || l.WaitingWriteCount > 0 || l.WaitingUpgradeCount > 0 || !l.TryEnterWriteLock(0))
					return;
				try
				{
					((ICollection<KeyValuePair<string, ReaderWriterLockSlim>>)mLocks).Remove(new KeyValuePair<string, ReaderWriterLockSlim>(name, l));
				}
				finally
				{
					l.ExitWriteLock();
				}
			}
		}
		// Enters the lock held under the name, again if it was removed and replaced meanwhile.
		ReaderWriterLockSlim Enter(string name, bool write)
		{
			while (true)
			{
				var l = Get(name);
				if (write) l.EnterWriteLock(); else l.EnterReadLock();
				// TryRemove needs the write lock, so once this check passes, the entry cannot be
				// removed while this thread holds the lock.
				if (mLocks.TryGetValue(name, out var cur) && cur == l)
					return l;
				// The lock was removed while this thread waited, so it is exited and the loop
				// enters whichever lock is now registered.
				if (write) l.ExitWriteLock(); else l.ExitReadLock();
			}
		}
		public void SafeRead(Action act, string name)
		{
			using (AcquireRead(name))
				act();
		}
		public T SafeRead<T>(Func<T> fn, string name)
		{
			using (AcquireRead(name))
				return fn();
		}
		public T SafeWrite<T>(Func<T> fn, string name)
		{
			using (AcquireWrite(name))
				return fn();
		}
		public void SafeWrite(Action act, string name)
		{
			using (AcquireWrite(name))
				act();
		}
		class Reader : IDisposable
		{
			readonly string mKey;
			ReaderWriterLockSlim L;
			readonly NamedLock mOwner;
			public Reader(string name, NamedLock owner)
			{
				mKey = name;
				mOwner = owner;
				L = owner.Enter(name, false);
			}
			public void Dispose()
			{
				if (L == null) return;
				L.ExitReadLock();
				// The read lock is exited first, so TryRemove can take the write lock and drop an
				// idle entry.
				mOwner.TryRemove(mKey);
				L = null;
			}
		}

		class Writer : IDisposable
		{
			readonly string mKey;
			ReaderWriterLockSlim L;
			readonly NamedLock mOwner;
			public Writer(string name, NamedLock owner)
			{
				mKey = name;
				mOwner = owner;
				L = owner.Enter(name, true);
			}
			public void Dispose()
			{
				if (L == null) return;
				L.ExitWriteLock();
				mOwner.TryRemove(mKey);
				L = null;
			}
		}
	}
}
