/*
 * Shows a modal message window on PXWindow. A static reference tracks the open box, and closing
 * the window clears that reference.
 */
using System.Windows;
using System.Windows.Controls;

namespace Excel.Cmd;

using Dradetor.API.WPF;

public class MsgBox : PXWindow
{
	static	MsgBox		msg;

	MsgBox(string header, string message, Window owner = null):base()
	{
		Init(header, EFlag.Closed|EFlag.NoTool|EFlag.NoPane, null);
	
		var label = MakeLabel();
		label.Content = message;
		Panel.Children.Add(label);
		
		SizeToContent = SizeToContent.WidthAndHeight; // suppress the Widht/Height validation
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		
		Width = 470;
		Height = 200;
		Owner = owner;
	}
	
	public static void Show(string header, string message, Window own = null)
	{
		// A second call while a box is open only focuses the existing box and ignores the new
		// text.
		if (msg != null)
		{
			msg.Focus();
			return;
		}
		
		msg = new MsgBox(header, message, own);
		msg.ShowDialog();
	}

	protected override void OnClosed(EventArgs e)
	{
		msg = null;
		base.OnClosed(e);
	}
}
