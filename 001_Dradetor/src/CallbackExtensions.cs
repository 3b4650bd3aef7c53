/*
 * Creates progress meters for batch work and gives null-tolerant helpers around them. A caller
 * asks for a meter sized to its item count and gets one of three results: a hub progress meter, a
 * busy indicator that only swaps the mouse cursor, or null when silent. Callers then report each
 * item and poll for cancellation through the extension methods, which accept null, so no call site
 * needs its own null check. SuppressProgress hides an open meter for the span of a using block and
 * reopens it on dispose.
 */
using Aegis;
using System.ComponentModel;
using System.Windows.Input;
using static System.Windows.Input.Cursors;
using static System.Windows.Input.Mouse;
using T = Aegis.T;

namespace Dradetor;
public static class CallbackExtensions {
	public static IProgressMeter ProgressMeter(this TArgs args, int max = -1) {
		if(max == -1) max = args.Items.Count;
		// Checking out a Job item always runs silently, even when the args do not ask for it.
		var silent = args.Silent || (args.TId == T.Checkout && args.Item is Job);
		return args.Items.ProgressMeter(silent, max);
	}
	public static IProgressMeter ProgressMeter<T>(this ICollection<T> list, bool silent = false, int max = -1) {
		if(max == -1) max = list.Count;
		// Silent work gets null, and the null-aware helpers below accept that. Work of one item or
		// fewer gets only a wait cursor. For example, a single layout shows a busy cursor and no
		// bar.
		if(max <= 1 || silent) return silent ? null! : new BusyProgress();
		var meter = Hub.SetProgress();
		if(meter is not null) {
			// One extra step is added and reported at once, so the bar moves before the first
			// item. With 10 items the maximum is 11 and one step is already shown.
			meter.Maximum = max + 1;
			meter.Report(1);
		}
		return meter;
	}
	public static bool CanCancel(this IProgressMeter meter) => meter is not null && meter.Cancellable;
	public static bool IsCancelled(this IProgressMeter meter) {
		// A meter whose token cannot be cancelled, such as BusyProgress with
		// CancellationToken.None, never reports cancellation.
		return meter is not null && meter.CT.CanBeCanceled ? meter.CT.IsCancellationRequested : false;
	}
	public static void ReportOne(this IProgressMeter meter) => meter?.Report(1);
	public static void SetMaximum(this IProgressMeter meter, int value) { if(meter is not null) meter.Maximum = value; }
	public static IDisposable SuppressHere(this IProgressMeter progress) => new SuppressProgress(progress);
	class BusyProgress : IProgressMeter {
		bool mOpen;
		readonly Cursor mOld;
		bool mDisposed;
		/// <summary>
		/// The cursor override in force at creation is saved before the wait cursor is set, so
		/// Dispose and closing the meter can restore it.
		/// </summary>
		public BusyProgress() { mOld = OverrideCursor; IsOpen = true; }
		/// <summary>
		/// The saved cursor is restored only once, and a repeated Dispose does nothing.
		/// </summary>
		public void Dispose() { if(mDisposed.IsTrue()) return; mDisposed = true; OverrideCursor = mOld; }
		public CancellationToken CT => CancellationToken.None;
		public int Maximum { get; set; } = 1;
		public int Value { get; set; }
		public bool IsIndeterminate { get; set; }
		public bool IsOpen {
			get => mOpen;
			set {
				if(mOpen == value) return;
				mOpen = value;
				OverrideCursor = value ? Wait : mOld;
				PropertyChanged?.Fire(this, "IsOpen");
			}
		}
		public bool Cancellable { get; set; }
		public event PropertyChangedEventHandler? PropertyChanged;
		public string Prompt { set => BA.Out(EOut.StatusBar, value); }
		public bool Cancel(bool iExec) => false;
		public void Report(int a) => Value = 1;
	}
	class SuppressProgress : IDisposable {
		bool mDisposed;
		IProgressMeter? mProgress;
		/// <summary>
		/// The meter is closed when this object is created and reopened when it is disposed. A null
		/// meter makes both steps no-ops.
		/// </summary>
		public SuppressProgress(IProgressMeter? progress) {
			mProgress = progress;
			if(progress is not null) progress.IsOpen = false;
		}
		public void Dispose() {
			if(mDisposed.IsTrue()) return;
			mDisposed = true;
			if(mProgress is not null) mProgress.IsOpen = true;
		}
	}
}
