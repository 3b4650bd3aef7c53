/*
 * Scrollable wrap panel whose items can be reordered by dragging. OnStartDrag starts a Dragger,
 * which swaps the item for an empty Border of the same size and shows the item in a transparent
 * topmost borderless window that tracks the pointer. As the pointer crosses other items, the
 * Dragger shifts the placeholder through the list. On finish or cancel the item returns to the
 * placeholder's slot and OnSequenceChanged fires. OnShortClick reports the index of the item under
 * the pointer through OnToggle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace Flux {
	public class DragWrapPanel : UserControl {
		class Dragger : MouseDragger {
			private bool mShuffling;
			private Window mPopup;
			private Point mStart;
			private DragWrapPanel mOwner;
			private FrameworkElement mItem;
			private int mIndex;

			public Dragger(DragWrapPanel owner, int index) : base(owner) {
				mItem = (mOwner = owner).Items[mIndex = index];
			}
			protected override void Action(EAct act) {
				switch(act) {
				case EAct.Start:
					// Converts the item's screen position from device pixels to device-independent
					// units so it can serve as the window's Left and Top.
					var tcm = PresentationSource.FromVisual(mItem).CompositionTarget.TransformFromDevice;
					mStart = tcm.Transform(mItem.PointToScreen(new Point(0, 0)));
					var size = mItem.Measure();
					mOwner.Replace(mIndex, new Border { Width = size.Width, Height = size.Height, Margin = mItem.Margin });
					mPopup = new Window {
						WindowStyle = WindowStyle.None, AllowsTransparency = true,
						IsHitTestVisible = false, IsEnabled = false, ShowActivated = false, ShowInTaskbar = false,
						Width = mItem.ActualWidth, Height = mItem.ActualHeight,
						Content = mItem,
						Left = mStart.X, Top = mStart.Y,
						Background = System.Windows.Media.Brushes.Transparent,
						Topmost = true,
						Owner = BA.MainWin
					};
					mPopup.Show();
					mItem.Opacity = 0.75;
					// Makes GetElement skip the placeholder slot.
					mOwner.mDragIndex = mIndex;
					break;
				case EAct.Move:
					if(!mShuffling) {
						mPopup.Left = mStart.X+Pt.X-Anchor.X;
						mPopup.Top = mStart.Y+Pt.Y-Anchor.Y;
						// Over the right half of a later item the placeholder goes after it, and
						// over the left half of an earlier item before it: dragging index 1 onto
						// the left half of item 3 gives 2, onto its right half 3.
						var idx = mOwner.GetElement(Pt, out var otherBefore);
						if(idx != -1) {
							if(idx>mIndex&otherBefore) --idx;
							if(idx<mIndex&!otherBefore) ++idx;
							if(idx != mIndex)
								MoveItemTo(idx);
						}
					}
					break;
				case EAct.Finish:
				case EAct.Cancel:
					mItem.Opacity = 1;
					mOwner.mDragIndex = -1;
					// Detaches the item from the window before reinsertion, since an element can
					// have only one logical parent.
					mPopup.Content = null;
					mPopup.Close();
					mOwner.Replace(mIndex, mItem, true);
					break;
				}
			}
			private void MoveItemTo(int idx) {
				// Blocks Move handling while the lists are being reordered.
				mShuffling = true;
				mOwner.ShuffleItem(mIndex, idx);
				mOwner.mDragIndex = mIndex = idx;
				mShuffling = false;
			}
		}

		private int mDragIndex = -1;
		private List<FrameworkElement> mItems;
		private ScrollViewer mScroll = new ScrollViewer {
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		};
		private WrapPanel mWrap = new WrapPanel();

		public DragWrapPanel() {
			mScroll.Content = mWrap;
			Content = mScroll;
			new LongClick(mWrap, OnStartDrag, OnShortClick, false);
		}
		/// <summary>
		/// Must be assigned before any click; the children are rebuilt in list order.
		/// </summary>
		public List<FrameworkElement> Items {
			get { return mItems; }
			set {
				mItems = value;
				mWrap.Children.Clear();
				foreach(var item in mItems)
					mWrap.Children.Add(item);
			}
		}

		protected virtual void OnToggle(int n) { }
		protected virtual void OnSequenceChanged() { }

		/// <summary>
		/// Hit-tests pos, in this control's coordinates, against each item except the one being
		/// dragged; before tells whether pos lies in the item's left half, and -1 means no item is
		/// under it.
		/// </summary>
		private int GetElement(Point pos, out bool before) {
			for(var j = 0; j < mItems.Count; ++j) {
				if(j == mDragIndex)
					continue;
				var elem = mItems[j];
				var tl = elem.TranslatePoint(new Point(0, 0), this);
				var br = elem.TranslatePoint(new Point(elem.ActualWidth, elem.ActualHeight), this);
				if(new Rect(tl, br).Contains(pos)) {
					before = pos.X < (tl.X+br.X)/2;
					return j;
				}
			}
			before = false;
			return -1;
		}
		private void OnStartDrag(FrameworkElement elem) {
			var pos = Mouse.GetPosition(this);
			var idx = GetElement(pos, out var before);
			if(idx != -1)
				new Dragger(this, idx);
		}
		private void OnShortClick(FrameworkElement elem) {
			var pos = Mouse.GetPosition(this);
			var idx = GetElement(pos, out var before);
			if(idx != -1)
				OnToggle(idx);
		}
		private void Replace(int index, FrameworkElement elem, bool fireSeqChanged = false) {
			mWrap.Children.RemoveAt(index);
			mWrap.Children.Insert(index, elem);
			mItems[index] = elem;
			if(fireSeqChanged)
				OnSequenceChanged();
		}
		/// <summary>
		/// Moves the item in mItems and mWrap.Children together, which relies on both lists having
		/// the order set by Items.
		/// </summary>
		private void ShuffleItem(int index, int to) {
			var item = mItems[index];
			mItems.RemoveAt(index);
			mWrap.Children.RemoveAt(index);
			mItems.Insert(to, item);
			mWrap.Children.Insert(to, item);
		}
	}
}
