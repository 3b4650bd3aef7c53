using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Flux;
using static System.Math;

namespace Flux
{

	/// <summary>
	/// A FlatArranger adapter that slices a sheet into two parts with horizontal or vertical final cuts.
	/// It acts as a filter in the FlatArranger, not as a step-generator because
	/// it requires access to the same domain (part0) as the used adapter does
	/// (FourWayAdapter, CutAreaAdapter, SimpleCutAdapter)
	/// </summary>
	public sealed class SheetSliceAdapter : FlatArranger.Adapter
	{
		#region PlineCrossings

		/// <remarks>It is assumed that the given plines don't overlap each other</remarks>
		public class PlineCrossings
		{
			struct InterPt // posible crossing in line
			{
				public double Lie;
				public short PlineId;
				public InterPt(double lie, short plineId)
				{
					this.Lie = lie;
					this.PlineId = plineId;
				}
			}

			/// <summary>
			/// We assume that plines don't overlap each other
			/// </summary>
			public static List<double> GetCrossings(IEnumerable<Pline> plines, Point2 ptA, Point2 ptB)
			{
				var crossings = new List<InterPt>();
				short plId = 0;
				var interPts = new List<Point2>();
				foreach (var pl in plines)
				{
					++plId;
					// The tiny inflation keeps outlines whose bound edge lies exactly on the line
					// from being skipped.
					var bnd = pl.Bound; bnd = bnd.InflatedL(1e-6);
					if (bnd.CrossingLine(ptA, ptB))
					{
						for (int i = 0; i < pl.Count; ++i)
						{
							var seg = pl[i];
							// A curved segment tangent to the line: unless it ends exactly on the
							// line, the touch is not a crossing and is skipped.
							if (seg.IsCurved && seg.Center.DistToLine(ptA, ptB).EQ(seg.Radius)) // running circle along the line
							{
								if (seg.B.DistToLineSq(ptA, ptB) >= 1e-12) // no full half circle
									continue;
							}
							// A vertex on the line is handled once, at the segment that ends
							// there, so it is never counted twice from both adjoining segments.
							if (seg.A.DistToLineSq(ptA, ptB) < 1e-12) continue; // A is a crossing, ignore - must have been recorded winding the B-line side (case3)
							if (seg.B.DistToLineSq(ptA, ptB) < 1e-12)  // endPoint is crossing
							{
								int segSide = 0; // side of seg
								{
									// Samples just before B (at most half the segment, about 1
									// length unit back) to find which side the segment comes from;
									// a point too near B would read as on the line.
									var pt = seg.GetPointAt(1 - Max(0.5, 1.0 / seg.Length));
									segSide = pt.Side(ptA, ptB);
								}
								for (int j = 1; j < pl.Count; ++j) // check if winding connected
								{
									var segNxt = pl[(i + j) % pl.Count];
									// Mirror of the sample above, taken just after the next
									// segment's start.
									var pt = segNxt.GetPointAt(Min(0.5, 1.0 / segNxt.Length));
									var segNxtSide = pt.Side(ptA, ptB);
									if (segNxtSide == 0) continue; // overlapping segment - winding on each side isn't defined
									if (segSide != segNxtSide) // line acrosses B
									{
										// cross on one site or between - one interPt in both cases because sweaping
										bool isCW = (segSide == 1) ^ (pl.Winding == EWinding.CW); // segSide is from the eyes of the forward winder
										var lieB = seg.B.LieOn(ptA, ptB);
										var lieA = segNxt.A.LieOn(ptA, ptB);
										// When the outline jumps across the line at this vertex,
										// only one crossing is recorded. Winding and direction
										// choose whether B or the next segment's A is used, so
										// that the covered interval is not shortened.
										if (isCW ^ lieB > lieA)
											crossings.Add(new InterPt(lieB, plId));
										else
											crossings.Add(new InterPt(lieA, plId));
										break; // done with  B-A check
									}
									else // same winding
									{
										// The outline touches the line and goes back to the same
										// side, so it is not crossed. Where a gap separates the
										// two segments instead, both ends are recorded so the gap
										// counts as an enter plus an exit.
										if (segNxt.A.EQ(seg.B)) // goes on the same way (2) add one crossing
											break; // inner not counted
										else // same winding, but separated - offset right and left
										{
											crossings.Add(new InterPt(seg.B.LieOn(ptA, ptB), plId));
											crossings.Add(new InterPt(segNxt.A.LieOn(ptA, ptB), plId));
											break;
										}
									}
								} // for
							}
							else
							{
								interPts.Clear();
								seg.GetIntersections(ptA, ptB, interPts, true);
								foreach (var pt in interPts)
									crossings.Add(new InterPt(pt.LieOn(ptA, ptB), plId));
							}
						} // pl loop
					} // pl bound check
				}
				// Orders every crossing along the line so the sweep below can pair entries and
				// exits; a comparison delegate is used instead of CompareTo, so equal Lie values
				// stay unordered relative to each other.
				crossings.Sort((a, b) => a.Lie < b.Lie ? -1 : a.Lie > b.Lie ? 1 : 0);

				// Sweep keeps a set of plines the line is currently inside. A Lie is emitted only
				// when the set goes from empty to non-empty or back, so nested or touching
				// outlines merge into one covered interval. Example: crossings 2(p1), 3(p2),
				// 5(p2), 7(p1) give parity [2, 7].
				var parity = new List<double>();
				var plIdStack = new List<short>();
				foreach (var crossing in crossings)
				{
					// A second crossing of the same pline closes it. Parity assumes each pline is
					// crossed an even number of times and that plines don't overlap.
					if (plIdStack.Remove(crossing.PlineId)) // id already known - remove; remove should return true
					{
						if (plIdStack.Count == 0)
							parity.Add(crossing.Lie);
					}
					else // new incomming - add
					{
						if (plIdStack.Count == 0)
							parity.Add(crossing.Lie);
						plIdStack.Add(crossing.PlineId);
					}
				}
				return parity;
			}
		}
		#endregion



		/// <summary>
		/// The actual class to slice into sheets
		/// </summary>
		public class SliceLine
		{
			#region Members

			bool mSupress;
			short mFinalCutIndex = -1;
			Point2 mPt; // offset point
			Point2 mPtOriginal;
			double mAngle;
			SheetSliceAdapter mAdapter;



			/// <summary>
			///  plines of the line running along the sheet
			/// </summary>
			ImmutableArray<E2Pline> mPlines = ImmutableArray.Create<E2Pline>();

			public SliceLine(Point2 pt, double angle, short finalCutIndex)
			{
				mPtOriginal = mPt = pt;
				mAngle = angle;
				mFinalCutIndex = finalCutIndex;
			}
			SliceLine() { }
			#endregion


			#region Properties

			public Bound2 SlicingBound => mAdapter.SlicingBound;

			public Point2 End => mPlines[mPlines.Length - 1].Pline.P2;

			public short FinalCutIndex => mFinalCutIndex;
			public bool IsFinalCut => mFinalCutIndex >= 0;
			public bool HasSegments => mPlines.Length > 0;

			public Layout Layout => mAdapter?.Layout;

			public IEnumerable<Pline> Segments => mPlines.Select(a => a.Pline);

			public IEnumerable<SliceCut> SegmentTooling
			{
				get
				{
					if (mAdapter == null) return Enumerable.Empty<SliceCut>();
					return mAdapter.Layout.AllSteps.OfType<SliceCut>().Where(a => a.Owner == this);
				}
			}


			public Point2 Start => mPlines[0].Pline.P1;

			/// <summary>
			/// Set true if used as filter to stop slicing
			/// </summary>
			public bool Supressed
			{
				get { return mSupress; }
				set
				{
					if (mSupress != value)
					{
						mSupress = value;
						if (mSupress) RemoveSegments();
						else RefreshSegments();
					}
				}
			}


			
			/// <summary>
			/// Point "touching" the final sheet cuts
			/// </summary>
			public Point2 Pt
			{
				get { return this.mPt; }
				set
				{
					// Final cuts are moved only when the adapter accepts the new remnant position;
					// otherwise the point stays unchanged.
					if (value.EQ(mPt) || mAdapter == null) return; // no need to update

					if (this.IsFinalCut)
						if (!mAdapter.SetRemnantPos(this, value))
							return;
					mPt = value;
					this.RefreshSegments();
					if (this.IsFinalCut)
						this.mAdapter.RefreshRemnantMarkings();
					
				}
			}

			public Point2 PtOriginal => mPtOriginal;

			public double Angle => mAngle;

			#endregion



			#region Methods

			[PostLoad]
			void Postload(Dictionary<string, object> dict)
			{
				// Older saved data stored a boolean FinalCut flag; true maps to index 0, false to
				// a non-final line.
				if (dict != null && dict.TryGetValue("FinalCut", out var val))
					mFinalCutIndex = (short)((bool)val ? 0 : -1);
			}
			/// <remarks>Must be called from adapter</remarks>
			internal void Attach(SheetSliceAdapter adapter)
			{
				this.mAdapter = adapter;
				RefreshSegments();
				FixDangerousLongSegments();
			}

			/// <summary>
			/// <see cref="RefreshSegments"/>
			/// </summary>
			internal void Detach()
			{
				if (this.mAdapter != null)
					RemoveSegments();
				mAdapter = null;
			}

			/// <summary>
			/// Slice.Pt = Slice.Start is the width of a very long and slim rectangle
			/// - this wouldn't nest in the hoper setup - or at least couldnt be processed
			/// </summary>
			public void FixDangerousLongSegments()
			{
				if (mAdapter == null || mSupress || IsFinalCut)
					return;
				// Segments over 800 units long: tries moving by +5 and then -5 along the rotated
				// axes, and goes back to the original point if both fail or leave no segments.
				if (mPlines.Any(a => a.Pline.Perimeter > 800)) // some long plines - just shift a bit
				{
					var pt = Pt;
					Pt = pt + (new Vector2(5, 5)).Rotated(mAngle);
					if (mPlines.IsBlank() || mPlines.Any(a => a.Pline.Perimeter > 800))
					{
						Pt = pt + (new Vector2(-5, -5)).Rotated(mAngle);
						if (mPlines.IsBlank() || mPlines.Any(a => a.Pline.Perimeter > 800))
							Pt = pt;
					}
				}
			}

			public void FlipDirection()
			{
				if (mAdapter == null || mSupress)
					return;
				var tls = mAdapter.Layout.AllSteps.OfType<SliceCut>().Where(a => a.Owner == this).ToList();
				// Toggle by majority: if more than half are reversed, all become forward,
				// otherwise all reversed, so mixed directions end up uniform.
				if (tls.Count(x => x.Reversed) > tls.Count / 2)
				{
					tls.ForEach(a => a.Reversed = false);
					return;
				}
				tls.ForEach(a => a.Reversed = true);
			}

			/// <summary>
			/// <see cref="RemoveSegments"/>, <see cref="Attach"/>
			/// </summary>
			/// <remarks>
			/// must be called after mPt,mAngle or slicing region changed
			/// </remarks>
			public void RefreshSegments()
			{
				if (mAdapter == null || mSupress)
					return;
				var layout = mAdapter.Layout;
				var settings = layout.Config.Settings.Layout.Skeleton;
				var toolDist = settings.SliceMeasureDist;
				var gapL = settings.SliceJointGapPart; // distant to spacing when no spacingLayer
				// gap between two segments = gapL+gapL or gapL+<disttoNext
				var gapS = settings.SliceJointGapSheet; // smaller offset for 2 senceding lines/0.999/max/2
				var dwg = layout.Dwg;
				var stdLayer = dwg.GetStdLayer(Layer2.EUse.CutTooling);
				var marks = new List<Point2>();
				var clear = false;

				// Final cuts span from edge to edge without part detection. The second cut is
				// limited to the slicing bound so it ends at the first cut, while the first spans
				// the full sheet.
				if (mFinalCutIndex >= 0)
				{
					var bnd = new Bound2(layout.SheetSize);
					var side = mFinalCutIndex == 1 ? mAdapter.RemnantSide2 : mAdapter.RemnantSide;
					var cutPos = mFinalCutIndex == 1 ? mAdapter.RemnantCut2Pos : mAdapter.RemnantCutPos;
					var relBnd = mFinalCutIndex == 1 ? mAdapter.SlicingBound : bnd;
					switch (side)
					{
						case ESide.Left:
						case ESide.Right:
							marks.Add(new Point2(cutPos, relBnd.YMax));
							marks.Add(new Point2(cutPos, relBnd.YMin));
							break;
						case ESide.Top:
						case ESide.Bottom:
							marks.Add(new Point2(relBnd.XMax, cutPos));
							marks.Add(new Point2(relBnd.XMin, cutPos));
							break;
					}
				}
				else
				{
					// line doesnt start at sheet entity because it starts where the adaption shall be started
					var pt2 = mPt.RadialMove(1, mAngle);
					// The direction line runs from mPt through pt2 at unit length, so LieOn values
					// are measured in drawing units from mPt, and mPt + slope*lie turns them back
					// into points.
					var crosses = mAdapter.SlicingRegion.GetIntersections(mPt, pt2, true).Select(a => a.Item1).ToList();

					#region Part Cut Cross Detection

					// Only a line that enters and leaves the slicing region exactly once is
					// handled; any other count clears the segments.
					if (crosses.Count == 2)
					{
						var lieA = crosses[0].LieOn(mPt, pt2);
						var lieB = crosses[1].LieOn(mPt, pt2);
						if (lieB < lieA)
						{
							crosses.Reverse();
							(lieA, lieB) = (lieB, lieA);
						}

						// pline crossing detection
						var plCross = PlineCrossings.GetCrossings(layout.PartCutOutlines.Concat(mAdapter.Layout.SheetContours.Where(x => !x.IsOuter)), mPt, pt2);
						if (plCross.Count == 0) // nothing crosses
						{
							marks.Add(crosses[0]);
							marks.Add(crosses[1]);
						}
						else if (plCross[0] > lieA - 1e-6 && plCross[plCross.Count - 1] < lieB + 1e-6)
						{
							marks.Add(crosses[0]);
							var slope = pt2 - mPt;
							foreach (var lie in plCross)
								marks.Add(mPt + (slope * lie));
							marks.Add(crosses[1]);
						}
						else // 1st and last not among crosses - sth's wrong - mostly due to a cut part that touches the border and which should be ignored
							clear = true;
					}
					else
						clear = true;

					#endregion
				}

				// Marks are consumed in start/end pairs, so an odd count is never turned into
				// segments.
				if (marks.Count > 0 && marks.Count % 2 == 0)
				{
					var newPlines = new List<E2Pline>();
					var sheetPline = layout.SheetOutline;
					for (int i = 0, stop = marks.Count - 1; i < stop; i += 2)
					{
						var pt = marks[i];
						var pt2 = marks[i + 1];
						// A segment counts as first or last only where it actually reaches the
						// sheet outline. Ends at a part keep a joint gap.
						bool isFirst = i == 0 && sheetPline.DistTo(pt) < 0.001;
						bool isLast = i == stop - 1 && sheetPline.DistTo(pt2) < 0.001;
						var minDist = 0.5;
						// Minimum length needed before the segment is kept. A free stretch between
						// two parts needs gapL at both ends; one sheet-side and one part-side end
						// needs gapL plus gapS, or half the tool distance when gapS is 0. Example:
						// gapL=1, gapS=0, toolDist=4 gives 0.5+1+2=3.5.
						if (!isFirst || !isLast)
						{
							if (isFirst == isLast)
								minDist += gapL * 2;
							else
							{
								minDist += gapL;
								if (gapS > 0)
									minDist += gapS;
								else
									minDist += toolDist / 2;
							}
						}
						if (pt.DistTo(pt2) < minDist + 1e-6) continue;

						bool done = false;
						// Reuses an unchanged segment (same endpoints) with its existing entity
						// and tooling instead of recreating it, so user edits such as a reversed
						// direction survive a refresh.
						for (int j = 0; j < mPlines.Length; ++j)
						{
							var pl = mPlines[j].Pline;
							if (pl.P1.EQ(pt))
								if (pl.P2.EQ(pt2))
								{
									newPlines.Add(mPlines[j]);
									mPlines = mPlines.RemoveAt(j);
									done = true;
									break;
								}
						}
						if (!done)
						{
							var seg = new E2Pline(Pline.MakeLine(pt, pt2)) { Layer = stdLayer };
							dwg.Entities.Add(seg);
							stdLayer.Visible = false;
							newPlines.Add(seg);
							layout.Add(new SliceCut(seg, layout.Config, this, isFirst, isLast));
						}
					}
					// Remaining old segments are the ones no longer needed; removing them before
					// assigning keeps the reused ones, since they were taken out of mPlines.
					this.RemoveSegments();
					this.mPlines = newPlines.ToIArray();
				}
				else if (clear)
					RemoveSegments();
				else if (!clear) // no crossings - try move for a chance
					Pt += new Vector2(0.000002, 0.000002).Rotated(this.Angle + PI / 2);
			}

			public void UpdatePos(Point2 pt)
			{
				mPt = pt;
			}
			#endregion

			#region Privates

			void RemoveSegments()
			{
				foreach (var pl in mPlines)
				{
					mAdapter.Layout.ClearStepsOf(pl);
					mAdapter.Layout.Dwg.Entities.Remove(pl);
				}
				mPlines = mPlines.Clear();

			}
			#endregion
		}

		public enum ESide { Right, Left, Top, Bottom }


		#region Members

		Layout mLay;
		List<SliceLine> mCuts = new List<SliceLine>();
		/// <summary>
		/// Single axis aligned remnant cut to use over the shorter or longer sheet section
		/// </summary>
		float RemnantCutPos = -1;

		// Position of double cut towards more effective modifications
		float RemnantCut2Pos = -1;

		/// <summary>
		/// Side that is cut - double axis along the non cut sides
		/// </summary>
		ESide RemnantSide;

		ESide RemnantSide2 = ESide.Top;

		bool mDirty;

		// we need to store it, otherwise cutLine would be inside the sheet after first cut -
		// and since the sheet ist just considered to be a single cutPart we will never evaluate a changeable cutPos
		// otherwise the next SlicePos would be uncomparesable to be the original one
		Bound2 mOrigSlicingBnd = Bound2.Empty;
		Dictionary<ESide, LaserText> mMarkings = new Dictionary<ESide, LaserText>();
		#endregion



		#region Constructor
		public SheetSliceAdapter(Layout lay)
		{
			this.mLay = lay;
			this.Attach(lay);
		}
		SheetSliceAdapter() { }

		[PostLoad]
		void PostLoad()
		{
			if (mLay != null)
				mLay.PWatch(OnLayPropsChanged);
		}
		#endregion

		#region Properties

		public Layout Layout => mLay;

		public IEnumerable<SliceLine> Cuts => mCuts;


		public IEnumerable<Bound2> Remnants
		{
			get
			{
				if (!IsFinalCutActive(0))
					yield break;
				var bnd = new Bound2(this.mLay.SheetSize);
				SetRemnantBounds(this.RemnantCutPos, this.RemnantSide, ref bnd);
				yield return bnd;

				if (!IsFinalCutActive(1))
					yield break;
				bnd = new Bound2(this.mLay.SheetSize);
				SetRemnantBounds(this.RemnantCut2Pos, this.RemnantSide2, ref bnd);
				switch (this.RemnantSide)
				{
					case ESide.Right:
						bnd.XMax = RemnantCutPos;
						break;
					case ESide.Left:
						bnd.XMin = RemnantCutPos;
						break;
					case ESide.Top:
						bnd.YMax = RemnantCutPos;
						break;
					case ESide.Bottom:
						bnd.YMin = RemnantCutPos;
						break;
				}
				yield return bnd;
			}
		}


		#region Priv Prop
		Bound2 SlicingBound
		{
			get
			{
				var bnd = new Bound2(mLay.SheetSize);
				// Non-positive cut positions mean no remnant; -1 is the unset value. The second
				// cut is only applied when the first exists.
				if (RemnantCutPos > 0)
				{
					SetBounds(RemnantCutPos, RemnantSide, ref bnd);
					if (RemnantCut2Pos > 0)
						SetBounds(RemnantCut2Pos, RemnantSide2, ref bnd);
				}
				return bnd;
			}
		}

		Pline SlicingRegion
		{
			get
			{
				// Rectangle sheets use the reduced slicing bound so lines stop at the final cuts;
				// outlined sheets use their outer contour.
				if (mLay.IsRectangleSheet)
				{// allow far slicing position
					var bnd = this.SlicingBound;
					return Pline.MakeRectangle(bnd);
				}
				return mLay.SheetContours.First(x => x.IsOuter);
			}
		}

		Dictionary<ESide, LaserText> Markings => mMarkings;
		#endregion
		#endregion



		#region Overrides 

		protected override void Attach(FlatArranger lay)
		{
			base.Attach(lay);
			this.mLay.PWatch(OnLayPropsChanged);
			this.Refresh();
		}

		public override void Detach()
		{
			mLay.PUnwatch(OnLayPropsChanged);
			foreach (var cut in mCuts)
				cut.Detach();
			mCuts.Clear();
			mMarkings.Clear();
			mLay = null;

			base.Detach();
		}

		public override void OnChildAddedRemoved()
		{
			Dirty();
		}

		public override void OnChildMoved()
		{
			Dirty();
		}

		public override void OnChildToolingChanged()
		{
			Dirty();
		}

		public override void OnSettingChanged(SH sh)
		{
			base.OnSettingChanged(sh);
			switch (sh)
			{
				case SH.SliceSheet:
				case SH.SliceSheetYSpacing:
				case SH.SliceSheetXSpacing:
					foreach (var cut in mCuts)
						cut.Detach();
					mCuts.Clear();
					Refresh();
					break;
				case SH.CreateRemnantSheet:
				case SH.MinRemnantSheetWidth:
				case SH.FinalCutXOffset:
					Refresh();
					break;
				// wasteSheet cuts need some informational text - upon change the cut may remain unchanged however
				// and text wouldn't be deleted - therefore workaround refresh on select toggle
				case SH.MarkRemainderSheet:
					RefreshRemnantMarkings();
					break;
			}
		}

		public override void ProcessPending()
		{
			if (mDirty)
			{
				CheckAndRefresh();
				mDirty = false;
			}
		}

		#endregion



		#region Additionals

		/// <summary>
		/// Optional final cut along a removable remnant part that should be considered when cutting the sheet
		/// Remnant cut should cut at more then half the size of the bound
		/// Therefore a distance is determined basing on the longer axis at preserving the ratio
		/// </summary>
		/// <returns>(final cut pos - median, side of the removable cut, second pos - if avail{otherwise -1},second axis)</returns>
		private (float pos1, ESide side1, float pos2, ESide side2) ComputeRemnantCutPos()
		{
			bool IsValid(ESide side, Bound2 bnd)
			{
				var len = side == ESide.Left || side == ESide.Right ? bnd.Height : bnd.Width;
				return mLay.Settings.Skeleton.MinRemnantSheetWidth - 1e-6 < len;
			}

			var settings = mLay.Settings.Skeleton;

			if (settings.CreateRemnantSheet && mLay.IsRectangleSheet)
			{
				var sheetBox = mLay.Bound;
				var contBnd = mLay.ContentBound;
				// no content
				if (contBnd.IsEmpty)
					return (-1, ESide.Right, -1f, ESide.Top);

				var options = new Dictionary<ESide, double>();
				// Each side qualifies only if the free margin between sheet edge and content
				// exceeds the minimum remnant width plus the offset; the cut sits the offset away
				// from the content. Example: contBnd.XMin=300, offset 10, min 200 gives a Left cut
				// at 290.
				if (contBnd.XMin > settings.MinRemnantSheetWidth + settings.FinalCutXOffset - 1e-6)
					options[ESide.Left] = contBnd.XMin - settings.FinalCutXOffset;
				if (contBnd.XMax < sheetBox.XMax - settings.MinRemnantSheetWidth - settings.FinalCutXOffset + 1e-6)
					options[ESide.Right] = contBnd.XMax + settings.FinalCutXOffset;
				if (contBnd.YMin > settings.MinRemnantSheetWidth + settings.FinalCutXOffset - 1e-6)
					options[ESide.Bottom] = contBnd.YMin - settings.FinalCutXOffset;
				if (contBnd.YMax < sheetBox.YMax - settings.MinRemnantSheetWidth - settings.FinalCutXOffset + 1e-6)
					options[ESide.Top] = contBnd.YMax + settings.FinalCutXOffset;

				if (options.Count > 0)
				{
					#region only one option
					if (options.Count == 1)
					{
						var cutData = options.First();
						if (IsValid(cutData.Key, sheetBox))
							return ((float)cutData.Value, cutData.Key, -1, ESide.Top);
					}
					#endregion
					else
					{
						#region single or double cut system
						// Ranks options by remnant area (remnant depth times the full sheet span
						// across it), largest first.
						var sortedOptions = options
						  .OrderByDescending(a =>
						  {
							  return a.Key switch
							  {
								  ESide.Left => sheetBox.Height * (a.Value - sheetBox.XMin),
								  ESide.Right => sheetBox.Height * (sheetBox.XMax - a.Value),
								  ESide.Bottom => sheetBox.Width * (a.Value - sheetBox.YMin),
								  ESide.Top => sheetBox.Width * (sheetBox.YMax - a.Value),
								  _ => 0,
							  };
						  })
						  .ToList();

						var primeOption = sortedOptions[0];
						if (IsValid(primeOption.Key, sheetBox))
						{
							// Shrinks sheetBox to the kept area so the secondary cut is checked
							// against what remains after the first cut.
							SetBounds((float)primeOption.Value, primeOption.Key, ref sheetBox); // set prime cut data
							foreach (var alternativeCut in sortedOptions.Skip(1))
								if ((int)alternativeCut.Key / 2 != (int)primeOption.Key / 2 // different axis - aka secondary cut
									&& IsValid(alternativeCut.Key, sheetBox)) // valid region for secondary cut
									return ((float)primeOption.Value, primeOption.Key, (float)alternativeCut.Value, alternativeCut.Key);
							return ((float)primeOption.Value, primeOption.Key, -1, ESide.Top);
						}
						#endregion
					}
				}
			}
			return (-1, ESide.Right, -1f, ESide.Top);
		}


		void CheckAndRefresh()
		{
			var (pos1, side1, pos2, side2) = ComputeRemnantCutPos();
			// Same remnant layout only needs segment updates; any change rebuilds the lines so
			// final cuts move.
			if (pos1 == RemnantCutPos && side1 == RemnantSide && pos2 == RemnantCut2Pos && side2 == RemnantSide2)
				RefreshCuts();
			else
				Refresh();
			mDirty = false;
		}

		void DeleteMarking(SliceLine sl)
		{
			if (!sl.IsFinalCut)
				return;
			mMarkings.Remove(sl.FinalCutIndex == 0 ? RemnantSide : RemnantSide2);
		}

		void Dirty()
		{
			mDirty = true;
			this.Owner.PFire(EProp.ProcessPending);
		}
		static void SetBounds(float cutPos, ESide side, ref Bound2 bound)
		{
			switch (side)
			{
				case ESide.Right: bound.XMax = cutPos; break;
				case ESide.Left: bound.XMin = cutPos; break;
				case ESide.Top: bound.YMax = cutPos; break;
				case ESide.Bottom: bound.YMin = cutPos; break;
			}
		}

		void Refresh()
		{
			if (mLay == null) return;
			var config = mLay.Settings.Skeleton;
			(RemnantCutPos, RemnantSide, RemnantCut2Pos, RemnantSide2) = ComputeRemnantCutPos();
			mOrigSlicingBnd = SlicingBound;
			var oldCuts = mCuts.ToList();

			void AddFinalCut(float pos, ESide side, short index)
			{
				switch (side)
				{
					case ESide.Left:
					case ESide.Right:
						AddLine(new Point2(pos, 0), -PI / 2, index);
						break;
					case ESide.Top:
					case ESide.Bottom:
						AddLine(new Point2(0, pos), 0.0, index);
						break;
				}
			}
			void AddLine(Point2 pt, double angle, short finalCutIndex)
			{
				var found = false;
				// Matches existing lines by angle and either final-cut index or original grid
				// point, so surviving lines keep their state (suppression, moved Pt, tooling)
				// across a refresh.
				for (int j = 0; j < oldCuts.Count; ++j)
					if (oldCuts[j].Angle.EQ(angle))
					{
						if (finalCutIndex >= 0)
						{
							if (oldCuts[j].FinalCutIndex != finalCutIndex) continue;
						}
						else if (!oldCuts[j].PtOriginal.EQ(pt)) continue;


						// Refreshes while mPt still holds any user-moved position, then resets
						// only the stored point; the segments keep the moved geometry until the
						// next refresh.
						oldCuts[j].RefreshSegments();
						oldCuts[j].UpdatePos(pt);
						mCuts.Add(oldCuts[j]);
						oldCuts.RemoveAt(j);
						found = true;
						break;
					}
				if (!found)
					AddSliceLine(pt, angle, finalCutIndex);
			}

			mCuts.Clear();
			if (config.SliceSheet)
			{
				var bnd = SlicingBound;
				var xSpacing = config.SliceSheetXSpacing;
				var xGap = xSpacing * 0.05;
				// The last line is dropped when it would fall within 5% of a spacing from the far
				// edge, which avoids sliver strips.
				for (var i = bnd.XMin + xSpacing; i < bnd.XMax - xGap; i += xSpacing)
					AddLine(new Point2(i, 0), -PI / 2, -1);
				var ySpacing = config.SliceSheetYSpacing;
				var yGap = ySpacing * 0.05;
				for (var i = bnd.YMin + ySpacing; i < bnd.YMax - yGap; i += ySpacing)
					AddLine(new Point2(0, i), 0, -1);
			}

			if (RemnantCutPos > 0)
			{
				AddFinalCut(RemnantCutPos, RemnantSide, 0);
				if (RemnantCut2Pos > 0)
					AddFinalCut(RemnantCut2Pos, RemnantSide2, 1);
			}

			// Lines not matched above are stale: their segments and remnant labels are dropped.
			foreach (var oldCut in oldCuts)
			{
				oldCut.Detach();
				DeleteMarking(oldCut);
			}
			RefreshRemnantMarkings();
		}

		/// <see cref="RefreshSegments"/>
		internal void AddSliceLine(Point2 pt, double angle, short finalCutIndex)
		{
			var cut = new SliceLine(pt, angle, finalCutIndex);
			mCuts.Add(cut);
			cut.Attach(this);
		}

		void RefreshCuts()
		{
			foreach (var cut in mCuts)
				cut.RefreshSegments();
		}

		void RefreshRemnantMarkings()
		{
			var steps = mLay.AllSteps.OfType<SliceCut>().Where(a => a.Owner.IsFinalCut).OrderBy(b => b.Owner.FinalCutIndex).ToArray();
			void SetPos(LaserText mark, ESide side, Point2 pos)
			{
				var bnd = mark.GetBoxPline(0).Bound;
				var mid = bnd.Midpoint;
				int localOffset = 2;
				var hLen = bnd.Height / 2 + localOffset;
				var wLen = bnd.Width / 2 + localOffset;
				double xCenterOff = 0, yCenterOff = 0;
				switch (side)
				{
					default: break;
					case ESide.Right: xCenterOff = wLen; break;
					case ESide.Left: xCenterOff = -wLen; break;
					case ESide.Bottom: yCenterOff = -hLen; break;
					case ESide.Top: yCenterOff = hLen; break;
				}
				mark.Position = new Point2(pos.X - mid.X + xCenterOff, pos.Y - mid.Y + yCenterOff);
			}
			if (steps.Length == 0) return;
			var rems = Remnants.ToArray();

			// Labels are paired with remnants by index, so they are only updated when the counts
			// agree, e.g. while one final cut is suppressed.
			if (steps.Length != rems.Length)
				return;

			var isInch = mLay.Unit == EUnit.Inch;
			var convFactor = isInch ? 1 / 25.4 : 1;
			var unit = isInch ? "in." : "mm";

			// thickness is assumed to be the same across all cuts
			var conf = mLay.Config;
			for (int i = 0; i < steps.Length; ++i)
			{
				var st = steps[i];
				var e = st.Entity;
				var curMark = mLay.GetAllStepsOf(e).OfType<LaserText>().FirstOrDefault();
				if (!mLay.Settings.Skeleton.MarkRemainderSheet)
				{
					// delete if already marked
					if (curMark != null)
					{
						mLay.Remove(curMark);
						DeleteMarking(st.Owner);
					}
				}
				else
				{
					var rem = rems[i];
					var searchVar = $"{conf.Material.DisplayName} {(conf.Thickness * convFactor).ToS(3)}{unit} {rem.Size * convFactor}";
					if (curMark != null)
						curMark.Text = searchVar;
					else
					{
						var side = i == 0 ? RemnantSide : RemnantSide2;
						curMark = new LaserText(e, conf) { Text = searchVar };
						mLay.Add(curMark);
						var pos = st.EntityPline.Pline.GetPointAt(0.5);

						// use stored new size to fit
						if (mMarkings.TryGetValue(side, out var found))
						{
							curMark.Angle = found.Angle;
							curMark.FontHeight = found.FontHeight;
							SetPos(curMark, side, pos);
							if (rem.Contains(curMark.Bound))
							{
								mMarkings[side] = curMark;
								continue;
							}
						}
						// check for maximum font size
						mMarkings[side] = curMark;
						curMark.Angle = side == ESide.Left || side == ESide.Right ? PI / 2 : 0.0;
						var valid = false;
						// Tries font heights from 5 shrinking by 10% while at least 2, first in
						// the side's natural orientation and then rotated; the text is blanked
						// when neither fits.
						for (int j = 0; j < 2; ++j)
						{
							curMark.FontHeight = 5;
							while (valid = curMark.FontHeight >= 2)
							{
								SetPos(curMark, side, pos);
								if (rem.Contains(curMark.Bound))
									break;
								curMark.FontHeight *= 0.9f;
							}
							if (valid)
								break;
							curMark.Angle = curMark.Angle.EQ(0) ? PI / 2 : 0;

						}
						if (!valid)
							curMark.Text = null;
					}
				}
			}
		}

		void OnLayPropsChanged(object sender, EProp prop)
		{
			if (prop == EProp.LaserSlice)
				Refresh();
		}

		private bool SetRemnantPos(SliceLine sl, Point2 pt)
		{
			// Rejects points outside the sheet, and positions inside the original slicing bound on
			// the cut's axis, so the remnant can only grow outward.
			if (!(new Bound2(mLay.SheetSize)).Contains(pt)) return false;
			if (mOrigSlicingBnd.IsEmpty)
				mOrigSlicingBnd = this.SlicingBound;
			var side = sl.FinalCutIndex == 0 ? RemnantSide : RemnantSide2;
			var pos = (float)(sl.Angle.IsZero() ? pt.Y : pt.X);
			if (((side == ESide.Right || side == ESide.Left) && pos.IsWithin(mOrigSlicingBnd.XMin, mOrigSlicingBnd.XMax)) ||
				((side == ESide.Top || side == ESide.Bottom) && pos.IsWithin(mOrigSlicingBnd.YMin, mOrigSlicingBnd.YMax)))
				return false;


			if (sl.FinalCutIndex == 0)
			{
				RemnantCutPos = pos;
				// cannot be less then primeCut - a draw back of this method
				if (RemnantCut2Pos != -1)
					mCuts.First(a => a.FinalCutIndex == 1).RefreshSegments();
			}
			else
				RemnantCut2Pos = pos;

			return true;
		}


		// static bound setter for the remnant side
		internal static void SetRemnantBounds(float cutPos, ESide side, ref Bound2 bound)
		{
			switch (side)
			{
				// side located left/right - sheet reduced on right/left side
				case ESide.Right: bound.XMin = cutPos; break;
				case ESide.Left: bound.XMax = cutPos; break;
				case ESide.Top: bound.YMin = cutPos; break;
				case ESide.Bottom: bound.YMax = cutPos; break;
			}
		}
		// check for active final cut
		private bool IsFinalCutActive(int cutIdx)
		{			
			var cut = mCuts.FirstOrDefault(a => a.FinalCutIndex == cutIdx);
			return cut != null && !cut.Supressed;
		}
		#endregion
	}
}
