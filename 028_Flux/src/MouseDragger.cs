/*
 * Base for drag operations that report Start, Move, Finish or Cancel to a subclass through Action.
 * The constructor records the start point and runs Connect through BA.Post. Connect captures the
 * mouse and subscribes to mouse up, mouse move, lost capture and the Escape key. Disconnect
 * removes all of these before each Finish or Cancel.
 */
using System.Windows;
using System.Windows.Input;

namespace Flux
{
	/// <summary>
	/// Helper to track mouse movement when the mouse is captured.
	/// Inherit from this, implement the Action callback to update based on position,
	/// then create an instance.
	/// Set Abort=true to cancel the dragging.
	/// </summary>
	public abstract class MouseDragger
	{
		protected readonly Point Anchor;
		protected Point Pt, PtPrev;
		protected bool Abort;
		private FrameworkElement mTarget;

		protected enum EAct { Start,Move,Finish,Cancel }
		protected abstract void Action(EAct act);

		protected MouseDragger(FrameworkElement target)
		{
			// Anchor stays fixed while Pt and PtPrev advance on each move, so Pt minus PtPrev is
			// the last step and Pt minus Anchor is the total offset.
			Anchor = Pt = PtPrev = Mouse.GetPosition(mTarget = target);
			BA.Post(Connect);
		}
		private void Connect()
		{
			// If Abort is set before Connect runs, the drag ends without Action ever being called.
			if (Abort)
			{
				Mouse.Capture(null);
				return;
			}
			Action(EAct.Start);
			// Start is reported before capture is attempted, so a failed capture yields Start
			// followed by Cancel.
			if (mTarget.CaptureMouse())
			{
				mTarget.MouseUp += OnMouseUp;
				mTarget.MouseMove += OnMouseMove;
				mTarget.LostMouseCapture += OnLostMouseCapture;
				KeyNotify.Listen(KeyNotify.EClient.MouseDragger,KeyWatch);
			}
			else
				Action(EAct.Cancel);
		}
		private void Disconnect()
		{
			mTarget.MouseUp -= OnMouseUp;
			mTarget.MouseMove -= OnMouseMove;
			mTarget.LostMouseCapture -= OnLostMouseCapture;
			KeyNotify.StopListening(KeyWatch);
			// Handlers are removed before capture is released, so the LostMouseCapture this raises
			// does not report a second Cancel.
			Mouse.Capture(null);
		}
		private bool KeyWatch(Key key)
		{
			if (key == Key.Escape)
			{
				Disconnect();
				Action(EAct.Cancel);
				return true;
			}
			return false;
		}
		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			// Once connected, Abort is checked only here, so setting it takes effect on the next
			// mouse move.
			if (Abort)
			{
				Disconnect();
				Action(EAct.Cancel);
				return;
			}
			PtPrev = Pt;
			Pt = Mouse.GetPosition(mTarget);
			Action(EAct.Move);
			e.Handled = true;
		}
		private void OnLostMouseCapture(object sender, MouseEventArgs e)
		{
			Disconnect();
			Action(EAct.Cancel);
		}
		private void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			Disconnect();
			Action(EAct.Finish);
			e.Handled = true;
		}
	}
}
