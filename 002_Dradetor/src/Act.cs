/*
 * Runs delegates later on sliding (debounced) timers and retries failing work, plus a timeout
 * wrapper for tasks. Delay keys each pending timer by its delegate in sActive, so calling it again
 * with an equal delegate restarts the existing countdown instead of queuing a second run. A
 * one-entry cache per delegate shape (slot 0 for Action, slot 1 for Action<object>) skips the
 * dictionary lookup when the same delegate repeats. Try runs work up to TRIALS times, sleeping
 * longer after each failure, and the TrySafe variants hold an IPLock on a resource id for the
 * whole retry loop. Every read or write of sActive, the cache fields and sLastTimer happens under
 * lock (sActive).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dradetor
{
	public static partial class Act
	{
		#region Try
		/// <summary>
		/// Index 0 caches the timer for the last Action passed to Delay, index 1 the timer for the
		/// last Action&lt;object&gt;; Cancel clears the slot it is given.
		/// </summary>
		private static SlidingTimer[] sLastTimer = new SlidingTimer[2];
		private static Dictionary<Delegate, SlidingTimer> sActive = new Dictionary<Delegate, SlidingTimer>();
		private const int TRIALS = 5;
		private static Action sLastAction;
		private static Action<object> sLastAct2;

		public static bool Cancel(Action act)
		{
			return Cancel(act, 0);
		}

		public static bool Cancel(Action<object> act)
		{
			return Cancel(act, 1);
		}

		public static void Delay(Action act, int delay = 100, int maxResets = int.MaxValue, bool uithread = true)
		{
			SlidingTimer timer = null;
			if (delay > 0)
			{
				lock (sActive)
				{
					// Equal delegates map to one timer. For example, calls at 0, 50 and 120 ms
					// with delay 100 push the single run out to about 220 ms.
					if (sLastAction == act)
					{
						timer = sLastTimer[0];
					}
					else
					{
						sActive.TryGetValue(act, out timer);
						sLastAction = act;
						sLastTimer[0] = timer;
					}
				}
			}

			// A delay of zero or less never looks up or registers a timer, so each such call gets
			// its own independent run.
			if (timer != null)
			{
				timer.Slide();
				// Once the countdown has been restarted maxResets times, the action runs now
				// rather than being postponed forever by a steady stream of calls.
				if (timer.SlideCount >= maxResets)
				{
					timer.Fire();
				}
			}
			else
			{
				// A host-supplied timer is preferred when the caller asks for the UI thread;
				// ThreadTimer is the fallback.
				if (uithread && Hook.GetSlidingTimer != null)
				{
					timer = Hook.GetSlidingTimer(act, delay);
				}

				if (timer == null)
				{
					timer = new ThreadTimer(act, delay);
				}

				if (delay > 0)
				{
					lock (sActive)
					{
						sActive[sLastAction = act] = sLastTimer[0] = timer;
					}
				}
			}
		}

		public static void Delay(Action<object> act, object arg, int delay = 100, int maxResets = int.MaxValue, bool uithread = true)
		{
			SlidingTimer timer = null;
			if (delay > 0)
			{
				lock (sActive)
				{
					if (sLastAct2 == act)
					{
						timer = sLastTimer[1];
					}
					else
					{
						sActive.TryGetValue(act, out timer);
						sLastAct2 = act;
						sLastTimer[1] = timer;
					}
				}
			}

			if (timer != null)
			{
				timer.Slide();
				if (timer.SlideCount > maxResets)
				{
					timer.Fire();
				}
			}
			else
			{
				if (uithread && Hook.GetSlidingTimerWithArgs != null)
				{
					timer = Hook.GetSlidingTimerWithArgs(act, arg, delay);
				}

				if (timer == null)
				{
					timer = new ThreadTimer(act, arg, delay);
				}

				if (delay > 0)
				{
					lock (sActive)
					{
						sActive[sLastAct2 = act] = sLastTimer[1] = timer;
					}
				}
			}
		}

		public static bool Try(Action act)
		{
			for (int trial = 0; trial < TRIALS; trial++)
			{
				try
				{
					act();
					return true;
				}
				catch (PXSecurityException) // do not trap these exceptions...
				{
					throw;
				}
				catch (Exception e)
				{
					// Failures before the last attempt sleep and retry. The last failure is only
					// reported, through a delayed message when DeveloperMC is set, and the method
					// then returns false.
					if (trial < TRIALS - 1)
					{
						Wait(trial);
					}
					else if (DradetorEnvironment.DeveloperMC)
					{
						Delay(() => DradetorEnvironment.Out(EOut.Error, $"Act.Try exception: {e}"));
					}
				}
			}
			return false;
		}

		public static T Try<T>(Func<T> fn)
		{
			for (int trial = 0; trial < TRIALS; trial++)
			{
				try
				{
					return fn();
				}
				catch (PXSecurityException) // do not trap these exceptions...
				{
					throw;
				}
				catch (Exception e)
				{
					if (trial < TRIALS - 1)
					{
						Wait(trial);
					}
					else if (DradetorEnvironment.DeveloperMC)
					{
						Delay(() => DradetorEnvironment.Out(EOut.Error, $"Act.TryF exception: {e}"));
					}
				}
			}
			// After the last failed attempt the caller gets default(T), which for reference types
			// cannot be told apart from a real null result.
			return default(T);
		}

		private static void Wait(int i)
		{
			// The sleep grows with the attempt number: attempt i waits (i + 1) times a random
			// factor.
			System.Threading.Thread.Sleep((i + 1) * DradetorEnvironment.Random(1, 5));
		}

		// ***********

		public static bool TrySafeRead(Action act, string resid)
		{
			using (IPLock.AcquireRead(resid))
			{
				return Try(act);
			}
		}

		public static bool TrySafeWrite(Action act, string resid)
		{
			using (IPLock.AcquireWrite(resid))
			{
				return Try(act);
			}
		}

		public static T TrySafeWrite<T>(Func<T> fn, string resid)
		{
			using (IPLock.AcquireWrite(resid))
			{
				return Try(fn);
			}
		}

		// ***********

		private static bool Cancel(Delegate act, int id)
		{
			lock (sActive)
			{
				sActive.TryGetValue(act, out SlidingTimer timer);

				if (timer != null)
				{
					timer.Stop();
					sLastAction = null;
					sLastTimer[id] = null;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Copies a finished task's outcome onto proxy. A plain Task that completes yields
		/// default(TResult), and any other status leaves proxy untouched. The TrySet calls lose
		/// quietly if proxy already has a result, such as a timeout.
		/// </summary>
		internal static void PropagateTaskResult<TResult>(Task source, TaskCompletionSource<TResult> proxy)
		{
			switch (source.Status)
			{
				case TaskStatus.Faulted:
					proxy.TrySetException(source.Exception);
					break;
				case TaskStatus.Canceled:
					proxy.TrySetCanceled();
					break;
				case TaskStatus.RanToCompletion:
					TResult result = source is Task<TResult> task ? task.Result : default;
					proxy.TrySetResult(result);
					break;
			}
		}
		#endregion

		public abstract partial class SlidingTimer
		{
			public int SlideCount;
			protected Delegate mAct;
			protected bool mHasArgs;
			protected object Arg;
			protected int mDelay;

			public abstract void Slide();
			public abstract void Start();

			protected object _sync = new object();

			protected SlidingTimer(Action act)
			{
				mAct = act;
			}

			protected SlidingTimer(Action<object> act, object arg)
			{
				mAct = act;
				mHasArgs = true;
				Arg = arg;
			}

			public virtual void Fire()
			{
				SlideCount = 0;

				if (mHasArgs)
					((Action<object>)mAct).Invoke(Arg);
				else
					((Action)mAct).Invoke();
			}
		}

		public static Task TimeoutAfter(this Task task, int millisecondsTimeout, CancellationToken token)
		{
			// Tasks that are already complete, and an infinite timeout, need no wrapper, so the
			// original task is returned.
			if (task.IsCompleted || millisecondsTimeout == Timeout.Infinite)
				return task;

			var tcs = new TaskCompletionSource<Void>();
			if (millisecondsTimeout == 0)
			{
				tcs.SetException(new TimeoutException());
				return tcs.Task;
			}

			// One-shot timer that faults the proxy with TimeoutException once the timeout passes.
			// Whichever of the timer or the continuation sets the proxy first wins.
			var timer = new Timer(state => ((TaskCompletionSource<Void>)state).TrySetException(new TimeoutException()), tcs, millisecondsTimeout, Timeout.Infinite);

			task.ContinueWith((antecedent, state) =>
			{
				var (t, t2) = ((Timer, TaskCompletionSource<Void>))state;
				t.Dispose();
				PropagateTaskResult(antecedent, t2);
			}, (timer, tcs), token, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

			return tcs.Task;
		}

		private class ThreadTimer : SlidingTimer
		{
			private System.Threading.Timer mTimer;

			public ThreadTimer(Action act, int ms)
				: base(act)
			{
				mDelay = ms;
				Start();
			}

			public ThreadTimer(Action<object> act, object arg, int ms)
				: base(act, arg)
			{
				mDelay = ms;
				Start();
			}

			/// <summary>
			/// Restarts the countdown from the full delay and counts the restart, which Delay
			/// compares against maxResets.
			/// </summary>
			public override void Slide()
			{
				lock (_sync)
				{
					SlideCount++;
					StopTimer();
					Start();
				}
			}

			public override void Start()
			{
				lock (_sync)
				{
					int ms = mDelay;
					if (mDelay == 0) // special delay of 0 means delay 1 ms
					{
						mDelay = 1;
					}

					if (mTimer == null)
					{
						mTimer = new System.Threading.Timer(Timer_Tick, null, ms, Timeout.Infinite);
					}
					else
					{
						mTimer.Change(mDelay, Timeout.Infinite);
					}
				}
			}

			public override void Stop()
			{
				lock (_sync)
				{
					base.Stop();
					StopTimer();
					mTimer?.Dispose();
					mTimer = null;
				}
			}

			private void StopTimer()
			{
				if (mTimer != null)
				{
					mTimer.Change(Timeout.Infinite, Timeout.Infinite);
				}
			}

			private void Timer_Tick(object state)
			{
				// The timer is stopped and released before the action runs, so it cannot tick
				// again; a later Slide starts a new one.
				Stop();
				Fire();
			}
		}
	}
}
