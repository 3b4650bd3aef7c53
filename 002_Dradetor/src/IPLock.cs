/*
 * Cross-process reader/writer lock built from a named Mutex and a named Semaphore derived from one
 * resource id, so every process using the same id shares them. A reader briefly takes the mutex,
 * takes one semaphore slot and then lets the mutex go. A writer keeps the mutex for its whole
 * lifetime, which blocks new readers, and polls the semaphore until every reader slot is back.
 * Each Acquire call opens fresh handles, which the returned object closes on Dispose.
 */
using System;
using System.Threading;

namespace Dradetor
{
	/// <summary>
	/// System-wide read/write lock. Writers are exclusive, readers can share.
	/// </summary>

	public class IPLock : IDisposable
	{
		///////////////////////////////////////////////////////////////////////////////

		const int Max = 100;

		Mutex		M;
		Semaphore	S;
		string		mRes;

		private IPLock (string resid)
		{
			mRes = resid;
			M = new Mutex ( false, resid + "_wlock" );
			// The semaphore count starts at Max+1 (101). Each live reader holds one slot, and the
			// writer's probe takes and returns one more, so with no readers the probe sees exactly
			// Max.
			S = new Semaphore ( Max+1, Max+1, resid + "_rlock" );
		}

		public void Dispose () {
			if (M != null) {
				M.Dispose ();
				M = null;
			}
			if (S != null) {
				S.Dispose ();
				S = null;
			}
		}
		public override string ToString () {
			return mRes;
		}
		/// <summary>
		/// Returns the count from before the release. SemaphoreFullException is mapped to Max, so
		/// releasing a slot that the writer already gave back does not throw.
		/// </summary>
		private static int Release (Semaphore s)
		{
			try {
				return s.Release ();
			} catch (SemaphoreFullException) {
				return Max;
			}
		}

		/// <summary>
		/// Initializes reader side of the lock.
		/// </summary>
		/// <returns>Reader side of the lock, to dispose in finally.</returns>
		/// <param name="resid">Resid.</param>
		public static IDisposable AcquireRead (string resid) {
			return new Reader ( new IPLock ( resid ) );
		}
		
		/// <summary>
		/// Initializes writer side of the lock.
		/// </summary>
		/// <returns>Writer side of the lock, to dispose in finally.</returns>
		/// <param name="resid">Resid.</param>
		public static IDisposable AcquireWrite (string resid) {
			return new Writer ( new IPLock ( resid ) );
		}

		class Reader : IDisposable
		{
			IPLock L;
			bool mTaken;

			public Reader (IPLock obj)
			{
				L = obj;
				bool taken = false;
				try {
					taken = L.M.WaitOne ();
					mTaken = L.S.WaitOne ();
				} catch (AbandonedMutexException) {
					L.M.ReleaseMutex ();
					taken = L.M.WaitOne ();
					mTaken = L.S.WaitOne ();
				} finally {
					if (taken) {
						L.M.ReleaseMutex ();
					}
				}
			}

			public void Dispose ()
			{
				if (L != null) {
					if (mTaken) {
						IPLock.Release (L.S);
					}
					L.Dispose ();
					L = null;
				}
			}
		}

		class Writer : IDisposable
		{
			IPLock L;
			bool mTaken;

			public Writer (IPLock obj)
			{
				L = obj;
				
				try {
					mTaken = L.M.WaitOne ();
				} catch (AbandonedMutexException) {
					L.M.ReleaseMutex ();
					mTaken = L.M.WaitOne ();
				}
				Semaphore S = L.S;
				S.WaitOne ();
				// Trace: three readers leave the count at 98, the probe takes it to 97 and Release
				// returns 97, so the loop keeps polling until free reaches 100.
				int free = IPLock.Release (S);
				int trial = 0;
				while (free != Max) {
					// After more than 1000 polls with exactly one reader left, an extra Release
					// restores that slot. If the count before it was Max, the last reader is
					// treated as gone, and that reader's later Release goes through the
					// SemaphoreFullException path.
					if ((++trial) > 1000 && (Max - free) == 1) {
						if (Max == IPLock.Release (S)) {
							break;
						}
					}
					Thread.Sleep ( 1 );
					S.WaitOne ();
					free = IPLock.Release (S);
				}
			}

			public void Dispose ()
			{
				if (L != null) {
					if (mTaken) {
						L.M.ReleaseMutex ();
					}
					L.Dispose ();		L = null;
				}
			}
		}
	}
}
