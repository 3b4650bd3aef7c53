/*
 * Runs the dialog for the given parts through PX.RunDialog, then clears Hub.Selection and returns
 * true unless the dialog was cancelled.
 */
using Dradetor.Controls;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor
{
	[PStatic]
	public partial class RemovedPartsDlg : PXWindow
	{
		[PStatic] internal static bool IsShowAgain;

		internal static bool Run(List<PartVM> parts)
		{
			var dlg = new RemovedPartsDlg(parts);
			dlg.Focus();
			PX.RunDialog(dlg);
			Hub.Selection = null;
			return !dlg.Cancelled;
		}
	}
}
