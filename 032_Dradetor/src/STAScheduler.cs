/*
 * Runs queued tasks one at a time on whichever thread calls Run. The thread that constructed the
 * scheduler is treated as its owner. Exec with a result runs the task inline when called on the
 * owner thread, and otherwise queues it and blocks on Result. Stop sets a flag and queues an empty
 * task to wake Run, which then drains what is left without waiting and returns. Dispose closes the
 * queue and, when called from another thread, joins the owner thread.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dradetor
{
	public sealed class STAScheduler : IDisposable
	{
		public STAScheduler()
		{
			mThread = Thread.CurrentThread;
			mTasks = new BlockingCollection<Task>();
		}
		public bool Stopped { get { lock (mSync) return mStopped; } }

		public void Exec(Task task) => mTasks.Add(task);
		public TResult Exec<TResult>(Task<TResult> task)
		{
			// Using the above method can lead to multiple threads simultaneously calling task.Result
			// This would cause the standard wait->readresult->exit deadlock, which would require the 
			// run() loop to handle the exit scenario that it's in right now
			// Hence calling .Result is dangerous, and it's better to always add task to the same scheduler, and let the exec deal with it
			// On the scheduler's own thread the task runs at once: queued, it would wait for the thread that waits for it
			if (Thread.CurrentThread == mThread)
				task.RunSynchronously();
			else
				mTasks.Add(task);
			// Result blocks the caller until Run on the owner thread has executed the task, and
			// rethrows any failure wrapped in an AggregateException.
			return task.Result;
		}
		public void Exec(Action act) => Exec(new Task(act));
		public T Exec<T>(Func<T> fn) => Exec<T>(new Task<T>(fn));
		// Must Dispose this scheduler once its no longer needed
		public void Run()
		{
			while (true)
			{
				// Blocks until stopped; the tasks still queued then run without waiting for more
				// Will throw if mTasks is disposed
				if (!mTasks.TryTake(out var tsk, Stopped ? 0 : Timeout.Infinite))
					break;
				// If a bad thread aborts it, that thread is still done. He's gone.
				// We need to keep serving for next client
				try
				{
					tsk.RunSynchronously();
				}
				catch (Exception x) { x.LogToFile(); }
			}
		}
		public void Stop()
		{
			lock (mSync)
				mStopped = true;
			// The empty task wakes a TryTake that is blocked without a timeout, so the loop sees
			// the new Stopped value.
			mTasks.Add(new Task(() => {}));
		}
		public void Dispose()
		{
			if (mTasks != null)
			{
				// After CompleteAdding, TryTake returns false once the queue is empty, which ends
				// Run.
				mTasks.CompleteAdding();
				if (mThread != null && mThread != Thread.CurrentThread)
					mThread.Join();
				mTasks.Dispose();
				mTasks = null;
			}
		}

		bool mStopped = false;
		readonly Thread mThread;
		BlockingCollection<Task> mTasks;
		readonly object mSync = new object();
	}
}
