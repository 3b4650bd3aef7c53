namespace Dradetor
{
	public static partial class Act
	{
		/// <summary>The result type of a task that gives no value.</summary>
		private struct Void { }

		public abstract partial class SlidingTimer
		{
			/// <summary>
			/// Takes the timer out of the active list, so the next Delay of the same action starts a
			/// new timer.
			/// </summary>
			public virtual void Stop()
			{
				lock (sActive)
				{
					if (sActive.TryGetValue(mAct, out var timer) && timer == this)
						sActive.Remove(mAct);
					for (int i = 0; i < sLastTimer.Length; i++)
					{
						if (sLastTimer[i] == this)
							sLastTimer[i] = null;
					}
					if (sLastTimer[0] == null)
						sLastAction = null;
					if (sLastTimer[1] == null)
						sLastAct2 = null;
				}
			}
		}
	}
}
