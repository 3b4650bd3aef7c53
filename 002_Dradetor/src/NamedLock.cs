/*
 * In-process reader/writer locks keyed by name, kept in a concurrent dictionary of
 * ReaderWriterLockSlim. Acquire returns a holder that enters through Enter and, on Dispose, exits
 * and calls TryRemove so idle names do not pile up. Enter checks the dictionary again after
 * entering, because TryRemove may have dropped the instance in the meantime. TryRemove only
 * removes a lock that nobody holds or waits for. The Safe helpers wrap a delegate in the matching
 * holder.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Dradetor
{
	/// <summary>
	/// Provides named read/write locks.
	/// </summary>

	public class NamedLock
	{
		readonly ConcurrentDictionary <string, ReaderWriterLockSlim> mLocks = new ConcurrentDictionary <string, ReaderWriterLockSlim> ();
		/// <summary>
		/// Get the read/write lock identified by the given name.
		/// </summary>
		/// <returns>The lock.</returns>
		/// <param name="name">Lock name.</param>
		public ReaderWriterLockSlim Get (string name)
		{
			// A new ReaderWriterLockSlim is constructed on every call, but only the instance
			// stored in the dictionary is returned.
			return mLocks.GetOrAdd ( name, new ReaderWriterLockSlim () );
		}

		public IDisposable AcquireRead (string name)
		{
			return new Reader ( name, this );
		}
		public IDisposable AcquireWrite (string name)
		{
			return new Writer ( name, this );
		}

		/// <summary>
		/// To avoid memory leak, it is up to the code to remove the lock.
		/// Not recommended, may fail due to race conditions.
		/// </summary>
		/// <param name="name">Lock name.</param>
		public void TryRemove (string name)
		{
			ReaderWriterLockSlim lck;
			if (mLocks.TryGetValue ( name, out lck )) {
				// These properties refer to the calling thread, so a lock that this thread still
				// holds is kept.
				if (lck.IsReadLockHeld || lck.IsWriteLockHeld) {
					return;
				}
				// TryEnterWriteLock(0) fails at once if any other thread holds the lock. Taking it
				// here means no one can be inside while the entry is removed.
				if (lck.WaitingReadCount > 0 || lck.WaitingWriteCount > 0 || lck.WaitingUpgradeCount > 0 || !lck.TryEnterWriteLock ( 0 )) {
					return;
				}
				// Removal goes through ICollection with the exact name and instance pair, so if
				// the name now maps to a different instance, that instance is left alone.
				try {
					((ICollection<KeyValuePair<string, ReaderWriterLockSlim>>)mLocks).Remove ( new KeyValuePair<string, ReaderWriterLockSlim> ( name, lck ) );
				} finally {
					lck.ExitWriteLock ();
				}
			}
		}

		// Enters the lock held under the name, again if it was removed and replaced meanwhile.
		ReaderWriterLockSlim Enter (string name, bool write)
		{
			while (true) {
				var lck = Get ( name );
				if (write) lck.EnterWriteLock (); else lck.EnterReadLock ();
				// TryRemove may have dropped this instance between Get and entering, and then a
				// later caller would get a new instance for the same name. Exiting and retrying
				// keeps all holders on the one stored lock.
				if (mLocks.TryGetValue ( name, out var cur ) && cur == lck) {
					return lck;
				}
				if (write) lck.ExitWriteLock (); else lck.ExitReadLock ();
			}
		}

		public void SafeRead (Action act, string name)
		{
			// The locks use the default no-recursion policy, so nesting SafeRead or SafeWrite for
			// the same name on one thread throws LockRecursionException.
			using ( AcquireRead ( name ) ) {
				act ();
			}
		}
		public T SafeRead <T> (Func<T> fn, string name)
		{
			using ( AcquireRead ( name ) ) {
				return fn ();
			}
		}
		public T SafeWrite <T> (Func<T> fn, string name)
		{
			using ( AcquireWrite ( name ) ) {
				return fn ();
			}
		}
		public void SafeWrite (Action act, string name)
		{
			using ( AcquireWrite ( name ) ) {
				act ();
			}
		}

		class Reader : IDisposable
		{
			readonly string mKey;
			readonly NamedLock mOwner;
			ReaderWriterLockSlim L;

			public Reader (string name, NamedLock owner)
			{
				mKey = name;
				mOwner = owner;
				L = owner.Enter ( name, false );
			}
			
			public void Dispose ()
			{
				if (L != null) {
					L.ExitReadLock ();
					// The exit comes first because TryRemove keeps any entry that this thread
					// still holds.
					mOwner.TryRemove ( mKey );
					L = null;
				}
			}
		}

		class Writer : IDisposable
		{
			readonly string mKey;
			readonly NamedLock mOwner;
			ReaderWriterLockSlim L;

			public Writer (string name, NamedLock owner)
			{
				mKey = name;
				mOwner = owner;
				L = owner.Enter ( name, true );
			}

			public void Dispose ()
			{
				if (L != null) {
					L.ExitWriteLock ();		mOwner.TryRemove ( mKey );
					L = null;
				}
			}
		}
	}
}
