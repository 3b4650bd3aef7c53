using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor;

/// <summary>
/// The last step of the setup check: connects to the database the settings name, showing that it
/// is connecting. It closes with a true result once connected; a failed connection is reported and
/// the dialog stays open so the user can retry or cancel.
/// </summary>
public class ConnectionDlg : PXWindow
{
	readonly TextBlock mStatus;
	readonly Button mRetry;

	public ConnectionDlg()
	{
		Init(XLator.XL(Str.Connected), DefaultFlags | EFlag.CenterOnScreen);
		mStatus = UI.MakeTextBlock(XLator.XL(Str.InitializingProgress_)).SetMargin(12);
		mRetry = new Button { Content = XLator.XL(Str.Check), Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right };
		mRetry.Click += async (s, e) => await Connect();
		Panel.Add(mRetry, Dock.Bottom);
		Panel.Add(mStatus, Dock.Top);
		Loaded += async (s, e) => await Connect();
	}

	async Task Connect()
	{
		mRetry.IsEnabled = false;
		mStatus.Text = XLator.XL(Str.InitializingProgress_);
		bool ok = await Task.Run(() => { try { return Net.Server.CheckDatabaseConnection(); } catch { return false; } });
		if (ok)
		{
			PX.Out(EOut.eOut, Str.Connected);
			DialogResult = true;
			Close();
			return;
		}
		PX.Out(EOut.eErr, Str.ConnFailed);
		mStatus.Text = XLator.XL(Str.ConnFailed);
		mRetry.IsEnabled = true;
	}
}
