/*
 * A cross-process reader/writer lock built from a named mutex (resid + "_wlock") and a named
 * semaphore (resid + "_rlock") that has Max+1 slots. Every process that opens the same resid
 * shares both objects. A reader holds the mutex only long enough to take one semaphore slot, and
 * keeps that slot until it is disposed. A writer keeps the mutex for its whole life, so no new
 * reader can get in, and retries until the semaphore shows that no reader holds a slot. Each
 * Acquire call opens fresh handles, and the returned object closes them on Dispose.
 */
#nullable enable
using System;
using System.Threading;

namespace Dradetor
{
	///<summary>An OS wide named lock object</summary>
	public class IPLock : IDisposable
	{
		// The mutex is used for writes
		// The semaphore is used for reads
		// The mutex will limit the max readers to Max
		// During a write, both mutex & the semaphore will be blocked

		Mutex M = null;
		Semaphore S = null;
		string mRes = null;

		private IPLock(string resid)
		{
			mRes = resid;
			M = new Mutex(false, resid + "_wlock");
			// The initial and maximum counts are both Max+1, so an idle semaphore has a count of
			// 101.
			S = new Semaphore(Max + 1, Max + 1, resid + "_rlock");
		}
		public void Dispose()
		{
			if (M != null) { M.Dispose(); M = null; }
			if (S != null) { S.Dispose(); S = null; }
		}
		public override string ToString() => mRes;
		private const int Max = 100;
		// Returns Max if semaphore is full otherwise number of remaining slots
		static int Release(Semaphore s)
		{
			// Semaphore.Release returns the count as it was before the release. After taking one
			// slot from an idle semaphore, that count is 100, which equals Max.
			try { return s.Release(); }
			catch (SemaphoreFullException) { return Max; }
		}
		public static IDisposable AcquireRead(string resid) => new Reader(new IPLock(resid));
		public static IDisposable AcquireWrite(string resid) => new Writer(new IPLock(resid));
		class Reader : IDisposable
		{
			bool mTaken = false;
			IPLock L;
			public Reader(IPLock obj)
			{
				L = obj;
				bool mtx_locked = false;
				try
				{
					mtx_locked = L.M.WaitOne();
					mTaken = L.S.WaitOne();
				}
				catch (AbandonedMutexException)
				{
					// A wait that throws AbandonedMutexException still grants ownership, so the
					// mutex is released once and then waited for again.
					L.M.ReleaseMutex(); // release the abandoned mutex, else its simply locked forever
					mtx_locked = L.M.WaitOne();
					mTaken = L.S.WaitOne();
				}
				finally
				{
					// The reader keeps only the semaphore slot. It lets go of the mutex so that
					// other readers can pass.
					if (mtx_locked)// release mutex as soon as possible
						L.M.ReleaseMutex();
				}
			}
			public void Dispose()
			{
				if (L == null) return;
				if (mTaken) Release(L.S);
				L.Dispose();
				L = null;
			}
		}
		class Writer : IDisposable
		{
			bool mTaken = false;
			IPLock L;
			public Writer(IPLock obj)
			{
				L = obj;
				try
				{
					mTaken = L.M.WaitOne();
				}
				catch (AbandonedMutexException)
				{
					L.M.ReleaseMutex(); // release the abandoned mutex, else its simply locked forever
					mTaken = L.M.WaitOne();
				}
				// Acquire Semaphore exclusively, uninterested info
				var s = L.S;
				s.WaitOne();
				int c = Release(s); // Release back
								// Now that no one is reading or about to read, block all users by acquiring the slots
								// Don't acquire the last slot, we need it right now in this function
				int maxRetries = 0;
				// With two readers holding slots, a take-and-release reports 98. The writer keeps
				// retrying every millisecond until it sees 100, which means no reader holds a
				// slot.
				while (c != Max)
				{
					// For some reason sometimes this "release" will keep returning the same value that it returned previous time!
					// We need to break out of the loop, or spin forever - to maintain the state of the library
					if (++maxRetries > 1000 && Max - c == 1 && Max == Release(s)) break;
					Thread.Sleep(1); // sleep and retry
					s.WaitOne();
					c = Release(s);
				}
			}
			public void Dispose()
			{
				if (L == null) return;
				// The writer never keeps a semaphore slot after its constructor, so only the mutex
				// needs releasing here.
				if (mTaken) L.M.ReleaseMutex();
				L.Dispose();
				L = null;
			}
		}
	}
}
