/*
 * Runs queued tasks on the thread that created the scheduler. Other threads queue work with Exec,
 * and the creating thread calls Run to execute it. After Stop, Run drains whatever is still
 * queued. Dispose ends adding and waits for that thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Dradetor
{
	/// <summary>
	/// STA Task Scheduler (original: http://msdn.microsoft.com/en-us/library/ee789351.aspx)
	/// </summary>

	public sealed class STAScheduler : IDisposable
	{
		private bool	mStopped;
		private readonly object	mSync = new object ();
		public bool Stopped
		{
			get { lock (mSync) return mStopped; }
		}

		private readonly Thread mThread;
		private  BlockingCollection<Task> mTasks;
		
		public STAScheduler ()
		{
			mThread = Thread.CurrentThread;
			mTasks = new BlockingCollection <Task> ();
		}
		
		/// <summary>
		/// Delegate the task to the queue for execution in main thread.
		/// </summary>
		/// <param name="task">Task.</param>
		public void Exec (Task task)
		{
			mTasks.Add ( task );
		}
		public TResult Exec <TResult> (Task <TResult> task)
		{
			// On the owner thread the task runs inline, because blocking on Result there would
			// wait on the only thread that drains the queue.
			if (Thread.CurrentThread == mThread) {
				task.RunSynchronously ();
			} else {
				mTasks.Add ( task );
			}
			// Blocks until the task has run. An exception from the function surfaces here wrapped
			// in AggregateException.
			return task.Result;
		}
		public void Exec (Action act)
		{
			// The task is always queued, even from the owner thread, and the caller does not wait
			// for it.
			Exec ( new Task ( act ) );
		}
		public T Exec <T> (Func <T> fn)
		{
			return Exec ( new Task <T> ( fn ) );
		}

		/// <summary>
		/// Start executing tasks on the main thread until the scheduler is stopped.
		/// </summary>
		public void Run ()
		{
			// Waits for tasks until stopped; the tasks still queued then run without waiting for more.
			while (mTasks.TryTake ( out var task, Stopped ? 0 : -1 )) {
				try {
					task.RunSynchronously ();
				} catch (Exception e) {
					e.LogToFile ();
				}
			}
		}

		public void Stop ()
		{
			lock (mSync) {
				mStopped = true;
			}
			// The empty task wakes a TryTake that is blocked with no timeout, so the loop sees
			// Stopped.
			mTasks.Add ( new Task ( () => {} ) );
		}

		public void Dispose ()
		{
			var t = mTasks;
			if (t != null) {
				// After CompleteAdding, TryTake returns false once the queue is empty, which ends
				// Run.
				t.CompleteAdding ();
				if ( mThread != null && mThread != Thread.CurrentThread ) {
					mThread.Join ();
				}
				mTasks.Dispose ();
				mTasks = null;
			}
		}
	}
}
