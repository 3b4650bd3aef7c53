/*
 * Adds zoom and pan to a FrameworkElement by editing the Matrix of a MatrixTransform supplied by
 * the caller. Attach keeps one widget per host in a private attached property, disposing any
 * earlier one, and hooks the mouse events. The wheel zooms about the cursor and a middle-button
 * drag pans. A left-button drag draws a rubber band on a Canvas host, then zooms that rectangle to
 * fill mView. The right button restores the matrix captured at attach time, and mnMode and
 * mptAnchor carry the drag state between handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Dradetor
{
	public class ZoomPanWidget : IDisposable
	{									// a special widget triggered by property that enables zoom and pan for the sugject FrameworkElement
		#region attached property

		private static readonly DependencyProperty ZoomerPannerProperty = DependencyProperty.RegisterAttached("ZoomerPanner", typeof(ZoomPanWidget), typeof(ZoomPanWidget), new PropertyMetadata(null));

		private static ZoomPanWidget GetZoomerPanner(DependencyObject obj) { return (ZoomPanWidget)obj.GetValue(ZoomerPannerProperty); }
		private static void SetZoomerPanner(DependencyObject obj, ZoomPanWidget value) { obj.SetValue(ZoomerPannerProperty, value); }
		#endregion attached property
		/// <summary>
		/// Middle-button events toggle between 0 and 2, and left-button events toggle between 0 and
		/// 1. While in 1 or 2 the other of these two buttons is ignored, but a right-button event
		/// resets to 0 from any mode.
		/// </summary>
		private int mnMode = 0;							// 0:idle, 1: when WinSelect detected, 2: when pan off middle button detected
							// rectangle of what's viewable
		private Rect mView = Rect.Empty;
		private Matrix mHomeMatrix;
		private Point mptAnchor;
		private FrameworkElement mHost;
		private MatrixTransform mXform;
		private FrameworkElement mFeedback;
		private bool mActOnCtrl;

							// WinSelect and pan (with middle button and auto WinSelect on left button) and center
		private ZoomPanWidget(FrameworkElement elem, MatrixTransform xform, Rect rcView)
							// the transfom applies to mHost, which is already hosted by a ScrollViewer
		{
			mHost = elem;
			mXform = xform;
			// The matrix at attach time is the home view that a right click goes back to.
			mHomeMatrix = mXform.Matrix;
			mHost.MouseWheel += OnMouseWheel;
			mHost.MouseDown += OnMouse;
			mHost.MouseUp += OnMouse;
			mHost.MouseMove += OnMouseMove;
			//
			mView = rcView;
			// With no view rectangle given, the host's size at attach time is used; before layout
			// has run, ActualWidth and ActualHeight are still zero.
			if(mView.IsEmpty) {
				mView = new Rect(0, 0, mHost.ActualWidth, mHost.ActualHeight);
			}
		}
		#region internals
		private void ApplyTransform(Matrix mat)
		{
			// Skips the assignment when both matrices are identity, leaving the transform
			// untouched.
			if(mat.IsIdentity && mXform.Matrix.IsIdentity) return;
			mXform.Matrix = mat;
		}
		private void EraseFeedback()
		{
			// Feedback is only ever added to a Canvas host, so other hosts have nothing to remove.
			if(mFeedback != null && mHost is Canvas) {
				((Canvas)mHost).Children.Remove(mFeedback);
				mFeedback = null;
			}
		}
		private void ZoomAt(Point pt, double scale)
		{
			Matrix mat = mXform.Matrix;
			mat.ScaleAt(scale, scale, pt.X, pt.Y);
			ApplyTransform(mat);
		}
		#region external, public ops
		public static void Attach(FrameworkElement host, MatrixTransform xform, bool iActOnCtrl = false)
		{
			Attach(host, xform, Rect.Empty, iActOnCtrl);
		}
		public static void Attach(FrameworkElement host, MatrixTransform xform, Rect rcView, bool iActOnCtrl = false)
		{									// replaces any widget already attached to host
			ZoomPanWidget old = GetZoomerPanner(host);
			if(old != null) old.Dispose();
			ZoomPanWidget widget = new ZoomPanWidget(host, xform, rcView) { mActOnCtrl = iActOnCtrl };
			SetZoomerPanner(host, widget);
		}
		private void ZoomExtents()
		{
			ApplyTransform(mHomeMatrix);
		}
		public void Dispose()	// a widget is not a FrameworkElement
		{									// client should call Dispose at Window_Closed event
			// Clearing mHost makes a second call return here. Clearing the attached property stops
			// a later Attach from disposing this widget again.
			if(mHost == null) return;
			EraseFeedback();
			mHost.MouseWheel -= OnMouseWheel;
			mHost.MouseDown -= OnMouse;
			mHost.MouseUp -= OnMouse;
			mHost.MouseMove -= OnMouseMove;
			ZoomPanWidget.SetZoomerPanner(mHost, null);
			mHost = null;
			mXform = null;
		}

		#endregion external, public ops
		#endregion internals
		#region event handling
		private void OnMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// When mActOnCtrl is set, nothing happens unless UI.CtrlPressed is true; the same
			// check guards the other handlers.
			if(mActOnCtrl && !UI.CtrlPressed) return;
			// A positive Delta multiplies the scale by 1.1 about the cursor and a negative one
			// divides by 1.1, so one step each way cancels out.
			ZoomAt(e.GetPosition(mHost), (e.Delta > 0) ? 1.1 : 1.0 / 1.1);
		}
		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			if(mActOnCtrl && !UI.CtrlPressed) return;
			// The rubber band is rebuilt on every move, so the previous rectangle is removed
			// first.
			EraseFeedback();
			if(mnMode == 0) return;
			Point pt = e.GetPosition(mHost);
			Vector vec = pt - mptAnchor;
			if(vec.Length == 0) return;

			if(mnMode == 2) {							// pan
				if(vec.Length > 0.0) {
					Matrix mat = mXform.Matrix;
					mat.Translate(vec.X, vec.Y);
					ApplyTransform(mat);
					// Moving the anchor to the current point makes each translation cover only the
					// movement since the last event.
					mptAnchor = pt;
				}
			} else {									// rubber band
				if(e.LeftButton != MouseButtonState.Pressed) return;
				Rect rc = new Rect(mptAnchor, pt);
				Point pos = rc.TopLeft;
				mFeedback = new Rectangle { Width = rc.Width, Height = rc.Height, IsHitTestVisible = false, Stroke = Brushes.Gray, StrokeThickness = 1.5,
					StrokeDashArray = new DoubleCollection { 1, 0, 1 }, SnapsToDevicePixels = true};
				Canvas.SetLeft(mFeedback, pos.X);
				Canvas.SetTop(mFeedback, pos.Y);
				Panel.SetZIndex(mFeedback, 2);
				if(mHost is Canvas) ((Canvas)mHost).Children.Add(mFeedback);
			}
		}
		void OnMouse(object sender, MouseButtonEventArgs e)
		{									// click right button will stop
			if(mActOnCtrl && !UI.CtrlPressed) return;
			EraseFeedback();
			Point pt = e.GetPosition(mHost);
			Vector vec = default;
			// While idle, every button event resets the anchor; otherwise vec measures the drag
			// from the press point.
			if(mnMode == 0)
				mptAnchor = pt;
			else
				vec = pt - mptAnchor;
			if(e.ChangedButton == MouseButton.Right) {
				mnMode = 0;
				ZoomExtents();
			} else if(e.ChangedButton == MouseButton.Middle) {
				if(mnMode > 0 && mnMode != 2) return;
				if(mnMode == 0) {						// start
					if((e.MiddleButton != MouseButtonState.Pressed) || !mHost.CaptureMouse()) return;
				}
				// Maps 0 to 2 at the press and 2 to 0 at the next middle-button event, which ends
				// the pan and releases the mouse.
				mnMode = 2 - mnMode;
				if(mnMode == 0) {						// stop
					mHost.ReleaseMouseCapture();
				}
			} else if(e.ChangedButton == MouseButton.Left) {
				if(mnMode > 0 && mnMode != 1) return;
				if(mnMode == 0) {
					if(e.LeftButton != MouseButtonState.Pressed || !mHost.CaptureMouse()) return;
					mnMode = 1;
				} else {									// valid WinSelect detected
					mnMode = 0;
					mHost.ReleaseMouseCapture();
					// A left click without movement leaves the view unchanged.
					if(vec.Length > 0.0) {
// get the geometry of the to fit mView and mHost, zoom and pan to
						Rect rc = new Rect(mptAnchor, pt);
						Point ptCenter = DwgUtils.Center(rc), ptView = DwgUtils.Center(mView);
						Vector vecToCenter = ptView - ptCenter;
						Matrix mat = mXform.Matrix;
						mat.Translate(vecToCenter.X, vecToCenter.Y);
						// First moves the band's center onto the view center, then scales about
						// that point by the smaller ratio so the whole band fits. A 200 by 100
						// band in an 800 by 600 view zooms by min(4, 6) = 4.
						double dZoomIn = Math.Min(mView.Width / rc.Width, mView.Height / rc.Height);
						mat.ScaleAt(dZoomIn, dZoomIn, ptView.X, ptView.Y);
						ApplyTransform(mat);
					}
				}
			}
		}
		#endregion
	}
}
