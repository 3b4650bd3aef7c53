/*
 * Keeps the state of a progress display and raises PropertyChanged from each notifying setter so a
 * bound view can follow it. It owns a cancellation source whose token a running task can watch.
 * While open it holds the disposable from Hourglass.Here and releases it on close or dispose.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Dradetor
{
	public class ProgressMeter : IProgressMeter
	{
		private bool mCancelalble = true;
		private bool mOpen = true;
		private bool mIndeterminate;
		private int mMaximum = 100;
		private int mValue = 0;
		private bool mDisposed = false;
		private readonly CancellationTokenSource CTS = new();
		private IDisposable? mWait = null;

		/// <summary>
		/// Maximum 100 clears IsIndeterminate, so it is set back to true afterwards.
		/// </summary>
		public ProgressMeter() : this(100)
		{
			IsIndeterminate = true;
		}

		public ProgressMeter(int max)
		{
			Maximum = max;
			// Cancel serves as both parts of the command: true executes, false only checks.
			CancelCommand = new(Cancel);
			if (!BA.Testing) {
				mWait = Hourglass.Here;
			}
		}

		public CancellationToken CT {
			get { return CTS.Token; }
		}

		public bool Cancellable {
			get
			{
				return mCancelalble;
			}
			set
			{
				mCancelalble = value;
				Changed("Cancellable");
				Changed("CancelCommand");
			}
		}

		public RelayCommand CancelCommand { get; private set; }

		public bool IsOpen {
			get
			{
				return mOpen;
			}
			set
			{
				if (value == mOpen) return;
				if (value) {
					if (mWait == null) {
						mWait = Hourglass.Here;
					}
				}
				else {
					mWait?.Dispose();
					mWait = null;
				}
				mOpen = value;
				Changed("IsOpen");
			}
		}

		public bool IsIndeterminate {
			get
			{
				return mIndeterminate;
			}
			set
			{
				mIndeterminate = value;
				Changed("IsIndeterminate");
			}
		}

		public int Maximum {
			get
			{
				return mMaximum;
			}
			set
			{
				mMaximum = value;
				// Any maximum except int.MaxValue makes the bar determinate.
				if (mMaximum != int.MaxValue) {
					IsIndeterminate = false;
				}
				Changed("Maximum");
			}
		}

		public int Value {
			get
			{
				return mValue;
			}
			set
			{
				mValue = value;
				Changed("Value");
			}
		}

		public string? Prompt { get; set; }

		public bool Cancel(bool exec = true)
		{
			if (!IsOpen || !Cancellable) {
				return false;
			}
			PX.PumpMessages();
			if (!exec) {
				// With exec false nothing is cancelled; it only reports whether cancelling is
				// still possible.
				return !mDisposed && CT.CanBeCanceled;
			}
			if (CT.CanBeCanceled) {
				CTS.Cancel();
			}
			Dispose();
			return true;
		}

		public void Dispose()
		{
			if (!mDisposed) {
				// The mDisposed flag means Hide is scheduled at most once; IsOpen stays true until
				// Hide runs.
				Act.Delay(Hide, 200, int.MaxValue, true);		// After a brief delay, make invisible
				mWait?.Dispose();
				mWait = null;
				mDisposed = true;
			}
		}

		private void Hide()
		{
			IsOpen = false;
		}

		public void Report(int value)
		{
			// Values are increments: three Report(10) calls from zero give Value 30.
			Value += value;
			PX.PumpMessages();
		}

		public event PropertyChangedEventHandler? PropertyChanged;
		private void Changed(string prop)
		{
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(prop));
				PX.PumpMessages();
			}
		}

	}
}
