/*
 * Modeless progress window that implements IProgressMeter by forwarding each member to a wrapped
 * meter, which is also the DataContext bound by the progress bar. When no meter is supplied it
 * creates a closed, indeterminate ProgressMeter. Setting IsOpen shows the window through
 * PX.RunDialog, cancels the meter if the window was cancelled, raises the change and then
 * disposes.
 */
using Dradetor.Controls;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor;

public class ProgressDlg : PXWindow, IProgressMeter
{
	private readonly IProgressMeter P;
	private readonly TextBlock mPrompt;
	private bool mDisposed;

	public ProgressDlg(IProgressMeter meter = null)
	{
		Init(XLator.XL(Str.Progress_), WinFlags | EFlag.Modeless);
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		TextBlock txt = mPrompt = UI.MakeTextBlock(XLator.XL(Str.InitializingProgress_)).Set(HorizontalAlignment.Left).SetWidth(300)
			.SetMargin(0, 4);
		txt.TextWrapping = TextWrapping.Wrap;
		txt.TextTrimming = TextTrimming.None;
		Panel.SetMargin(10);
		Panel.Add(txt, Dock.Top);

		PXProgressBar pmeter;
		Panel.Add(pmeter = new PXProgressBar().SetWidth(300).Set(VerticalAlignment.Center), Dock.Top);
		pmeter.Focusable = false;

		P = meter ?? new ProgressMeter { IsOpen = false, IsIndeterminate = true };
		DataContext = P;
	}

	// IProgressMeter implementation

	public CancellationToken CT => P.CT;

	public bool Cancellable { get => P.Cancellable; set => P.Cancellable = value; }

	public bool IsIndeterminate { get => P.IsIndeterminate; set
		{ P.IsIndeterminate = value; Changed(nameof(IsIndeterminate)); } }

	/// <summary>
	/// Any assignment, true or false, runs the dialog and ends in Dispose.
	/// </summary>
	public bool IsOpen { get => P.IsOpen; set
		{ P.IsOpen = value;
			PX.RunDialog(this);
			if (Cancelled)
				P.Cancel(true);
			Changed(nameof(IsOpen)); Dispose(); } }

	public int Value { get => P.Value; set => P.Value = value; }

	public int Maximum { get => P.Maximum; set => P.Maximum = value; }

	public string Prompt { set => mPrompt.Text = value; }
	public event PropertyChangedEventHandler PropertyChanged;
	private void Changed(string prop)
	{
		if (PropertyChanged != null)
		{
			PropertyChanged.Invoke(this, new(prop));
			// Messages are pumped only when there is a subscriber, so bound views can repaint
			// during long work on the UI thread.
			PX.PumpMessages();
		}
	}

	public bool Cancel(bool iExec) => P.Cancel(iExec);
	public void Dispose()
	{
		// The flag makes repeated calls harmless, so the wrapped meter is disposed and the window
		// closed only once.
		if (mDisposed)
			return;
		mDisposed = true;
		P.Dispose();
		Close();
	}

	public void Report(int value) => P.Report(value);
}
