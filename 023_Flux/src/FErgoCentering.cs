/*
 * Works out where the ergo pliers grip a part, using a cached outline of the part rotated by the
 * back gauge angle and shifted to the hub position. GripL and GripR find a gap in the top edge
 * long enough for a plier and move the grip inward when a ZBW carrier is installed. They take the
 * grip depth from the highest outline points under the plier footprint. PlierOverlap then measures
 * how much of each active plier lies on material, and the warning and error flags compare that
 * with the plier length. Setting Side, Plier, Regrip or a grip calls Redo, which marks the first
 * operation's crash checks and step list dirty; Side also clears all cached geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Flux
{
	public class FErgoCentering
	{
		private readonly FoldTech mTech;

		private const int BGSTOP1 = 10;
		private const int BGSTOP2 = 54;
		private const int PLIERLEN = 44;
		private const int PLIERMID = 23;
		/// <summary>
		/// Evaluates to 8. Grip spans and plier overlap are measured on a horizontal line this far
		/// below the outline top.
		/// </summary>
		private const double DIST_STOP_TO_BGZERO = BGSTOP1 - 2;
		private const double DIST_FROM_CORNER = 15;
		private Pline _outLine = null;
		private List<DRange> _gripSpans;
		private EPlier mPlier = EPlier.Left;
		private bool mRegrip;
		private ESide mSide = ESide.Middle;
		/// <summary>
		/// NaN coordinates mean "not computed". The getters fill X and Y separately, so a grip
		/// stored with a NaN Y keeps its X and only gets a new depth.
		/// </summary>
		private Point2 mGripL = Point2.Nil;
		private Point2 mGripR = Point2.Nil;
		private DRange _outlineTopSpan = DRange.Empty;
		private double _plierOverlap = Double.NaN;
		/// <summary>
		/// Only the Side setter clears this; ResetCached leaves it in place.
		/// </summary>
		private double mPCenterX = double.NaN;

		public enum EPlier{Left,Right,Double}
		public enum ESide{Middle, Left, Right}
		
		/// <summary>
		/// DXPart is the difference between original first side Hub center
		/// and the part hub center.
		/// </summary>
		public double DXPart => PCenterX - FoldUtil7K.HubX(mTech.FirstSide);

		[Used] private FErgoCentering(){}
		
		internal FErgoCentering(FoldTech tech){mTech = tech;}
		public bool Enabled => Side != ESide.Middle;
		/// <summary>
		/// Built once by cloning Outline0, rotating it by the back gauge angle and moving it in X
		/// by the initial hub X plus the first side's centre shift. ResetCached discards it.
		/// </summary>
		private Pline Outline => _outLine ?? (_outLine =
			mTech.Centering.Outline0.Clone().Rotate(mTech.Loading.BackGauge.Theta)
				.Move(mTech.Loading.Plan.HubInitial.X +mTech.FirstSide.CenterShift.X, 0));

		/// <summary>
		/// Clears derived geometry so the next reads rebuild it from the current loading. Plier,
		/// regrip, side and PCenterX are kept.
		/// </summary>
		public void ResetCached()
		{
			_outLine = null;
			_outlineTopSpan = DRange.Empty;
			_gripSpans = null;
			_plierOverlap = Double.NaN;
			mGripL = mGripR = new Point2(Double.NaN, Double.NaN);
		}

		/// <summary>
		/// Returns the limit for one plier's grip X, kept BGMinDistX plus 10 away from a reference.
		/// The reference is the opposite back gauge finger when this plier is selected and not
		/// regripping, and the other grip otherwise. The shift X is added when Side is on the
		/// opposite side. Left subtracts the distance, so GripL uses the result as an upper bound;
		/// Right adds it and GripR uses it as a lower bound. Double gets NaN.
		/// </summary>
		public double GetMinPosX(EPlier plier)
		{
			var biggerThanRegrip = mPlier == plier && !Regrip;
			if (plier == EPlier.Left)
			{
				var x =  (biggerThanRegrip ? mTech.Loading.BackGauge.Right.X : mGripR.X)
				         + (Side == ESide.Right ? mTech.FirstSide.CenterShift.X : 0)
				         - mTech.FMachine.BGMinDistX - BGSTOP1;
				return x;
			}

			if (plier == EPlier.Right)
			{
				var x =  (biggerThanRegrip ? mTech.Loading.BackGauge.Left.X : mGripL.X)
				         +(Side == ESide.Left ? mTech.FirstSide.CenterShift.X : 0)
				         + mTech.FMachine.BGMinDistX + BGSTOP1;
				return x;
			}

			return Double.NaN;
		}

		public Point2 GripL
		{
			get
			{
				var b = Outline.Bound;
				if (mGripL.X.IsNaN())
				{
					var outlineSpan = OutlineTopSpan;
					// Fallback X when no grip span is found: 60 in from the top edge's left end if
					// that edge is over 100 long, else a third of the outline's left bound.
					var spx = outlineSpan.Length > 100 ? outlineSpan.Min + 60 : b.XMin / 3;

					var gripSpan = GetGripSpan(EPlier.Left);

					// The grip point sits 44 (PLIERLEN) inside the span's left end.
					mGripL = gripSpan.IsEmpty
						? new Point2(spx, Double.NaN)
						: new Point2(gripSpan.Min + PLIERLEN, Double.NaN);

					var fSec = GetGaugingSection();

					if (mTech.ZBWCarriers[0].Installed && !gripSpan.IsEmpty)
					{
						// Spare span length beyond the plier moves the grip off the corner. For
						// example, a 50-long span leaves 6 spare and moves 3; a 100-long span
						// leaves 56, which is over 15, so it moves min(15, 67) = 15.
						var distFromRegrip = gripSpan.Length - PLIERLEN;
						var distFromBW = distFromRegrip / 2;

						if (distFromRegrip > DIST_FROM_CORNER)
						{
							distFromBW = (float)Math.Min(DIST_FROM_CORNER, gripSpan.Length - 33);
						}

						if (distFromBW > 0)
						{
							// determine if there is something that blocks BW.
							DRange blocker = DRange.Empty;

							// Outline points more than 2 above the deeper of push-in and finger
							// depth form the blocker X range. The move is capped by how far the
							// blocker's right end lies beyond the carrier-relative grip, when that
							// distance is positive.
							var yb = Outline.Bound.YMax
							         - Math.Max(fSec.DYPushIn, mTech.Loading.BackGauge.Left.Y)
							         - 2;

							foreach (var seg in Outline.Segs)
							{
								if (seg.A.Y - yb > 0.001)
								{
									blocker = blocker.Unioned(seg.A.X);
								}
							}

							var bwMove = mGripL.X - mTech.ZBWCarriers[0].Position;
							var avail = blocker.Max - bwMove;
							if (avail > 0)
							{
								distFromBW = (float)Math.Min(avail, distFromBW);
							}
						}


						mGripL = new Point2(mGripL.X + distFromBW, Double.NaN);

						var minPos = GetMinPosX(EPlier.Left);
						if (minPos < mGripL.X)
						{
							mGripL = mGripL.WithX(minPos);
						}
					}
				}

				if (mGripL.Y.IsNaN())
				{
					var gx = mGripL.X;
					// The grip depth is the top Y minus the highest outline point sampled 54 left,
					// 23 left and 10 right of the grip X.
					mGripL = mGripL.WithY(b.YMax - Math.Max(Math.Max(GetY(gx - BGSTOP2), GetY(gx + BGSTOP1)),
						GetY(gx - PLIERMID)));
				}

				return mGripL;
			}
			set
			{
				mGripL = value;
				Redo();
			}
		}

		public Point2 GripR
		{
			get
			{
				var b = Outline.Bound;
				if (mGripR.X.IsNaN())
				{
					var outlineSpan = OutlineTopSpan;
					// Mirrors GripL on carrier 1: the grip starts 44 inside the span's right end,
					// moves left, and is held at or above the right limit. Depth samples lie 10
					// left, 23 right and 54 right of the grip X.
					var spx = outlineSpan.Length > 100 ? outlineSpan.Max - 60 : b.XMax / 3;

					var gripSpan = GetGripSpan(EPlier.Right);
					mGripR = gripSpan.IsEmpty
						? new Point2(spx, Double.NaN)
						: new Point2(gripSpan.Max - PLIERLEN, Double.NaN);

					var fSec = GetGaugingSection();

					if (mTech.ZBWCarriers[1].Installed && !gripSpan.IsEmpty)
					{
						var distFromRegrip = gripSpan.Length - PLIERLEN;
						var distFromBW = distFromRegrip / 2;

						if (distFromRegrip > DIST_FROM_CORNER)
						{
							distFromBW = (float)Math.Min(DIST_FROM_CORNER, gripSpan.Length - 33);
						}

						if (distFromBW > 0)
						{
							// determine if there is something that blocks BW.
							DRange blocker = DRange.Empty;

							var yb = Outline.Bound.YMax
							         - Math.Max(fSec.DYPushIn, mTech.Loading.BackGauge.Left.Y)
							         - 2;

							foreach (var seg in Outline.Segs)
							{
								if (seg.A.Y - yb > 0.1)
								{
									blocker = blocker.Unioned(seg.A.X);
								}
							}

							var bwMove = mGripR.X + mTech.ZBWCarriers[1].Position;
							var avail = bwMove - blocker.Max;
							if (avail > 0)
							{
								distFromBW = (float)Math.Min(avail, distFromBW);
							}
						}


						mGripR = new Point2(mGripR.X - distFromBW, Double.NaN);

						var minPos = GetMinPosX(EPlier.Right);
						if (mGripR.X < minPos)
						{
							mGripR = mGripR.WithX(minPos);
						}
					}
				}

				if (mGripR.Y.IsNaN())
				{
					var gx = mGripR.X;
					mGripR = mGripR.WithY(b.YMax - Math.Max(Math.Max(GetY(gx - BGSTOP1), GetY(gx + BGSTOP2)),
						GetY(gx + PLIERMID)));
				}

				return mGripR;
			}
			set
			{
				mGripR = value;
				Redo();
			}
		}

		private FoldSection GetGaugingSection()
		{
			// If no section matches the back gauging angle, the first side is used and the back
			// gauge angle is reset to it, which is a side effect of reading a grip.
			var fSec = mTech.FindSection(mTech.Centering.BackGaugingTheta);
			if (fSec == null)
			{
				fSec = mTech.FirstSide;
				mTech.Loading.SetBackGaugeTheta(fSec.Centering.Theta);
			}
			return fSec;
		}

		/// <summary>
		/// Returns the X extent of the segment endpoints lying within 0.1 of the outline's top Y.
		/// </summary>
		private DRange GetOutlineTopSpan()
		{
			var res = DRange.Empty;
			var ymax = Outline.Bound.YMax;
			foreach (var seg in Outline.Segs)
			{
				if (seg.A.Y.EQ(ymax, 0.1))
				{
					res = res.Unioned(seg.A.X);
				}

				if (seg.B.Y.EQ(ymax, 0.1))
				{
					res = res.Unioned(seg.B.X);
				}
			}

			return res;
		}

		public DRange OutlineTopSpan
		{
			get
			{
				// An empty result is not cached, so an outline with no top endpoints is rescanned
				// on every read.
				if (_outlineTopSpan.IsEmpty)
				{
					_outlineTopSpan = GetOutlineTopSpan();
				}

				return _outlineTopSpan;
			}
		}

		private DRange GetGripSpan(EPlier plier)
		{
			if (_gripSpans == null)
			{
				var ly = Outline.Bound.YMax;
				// Outline crossings 8 below the top are sorted by X and paired into entry and exit
				// ranges. With an odd count, the integer halving drops the last crossing.
				var res = Outline.GetIntersections(new Point2(0, ly - DIST_STOP_TO_BGZERO),
						new Point2(BGSTOP1, ly - DIST_STOP_TO_BGZERO), true)
					.Select(a => a.Item1)
					.OrderBy(a => a.X)
					.ToArray();

				_gripSpans = (from a in (res.Length / 2).Generate()
					select new DRange(res[a * 2].X, res[a * 2 + 1].X)).ToList();
			}

			if (_gripSpans.Count == 0) return DRange.Empty;
			// try to find perfect spans first

			var sps = _gripSpans.Where(a => a.Length >= 33);
			if (sps.Any())
			{
				if (plier == EPlier.Left) return sps.First();
				return sps.Last();
			}

			// Join spans - maybe one is broken
			sps = _gripSpans.GetJoined(5).Where(a => a.Length >= 33);
			if (sps.Any())
			{
				if (plier == EPlier.Left) return sps.First();
				return sps.Last();
			}

			return DRange.Empty;
		}

		public double PlierOverlap
		{
			get
			{
				if (_plierOverlap.IsNaN())
				{
					// Sums the overlap over each active plier's 44-long footprint, widened by 0.5,
					// at 8 below the top minus the grip depth. Double adds both pliers.
					var list = new List<Pline> {Outline};

					_plierOverlap = 0;
					if (Plier == EPlier.Left || Plier == EPlier.Double)
					{
						DRange xP = new DRange(GripL.X, GripL.X - PLIERLEN);
						_plierOverlap += PlineExtensions.GetOverlap(list, xP.InflatedL(0.5) ,
							-GripL.Y  + Outline.Bound.YMax - DIST_STOP_TO_BGZERO);
					}

					if (Plier == EPlier.Right || Plier == EPlier.Double)
					{
						DRange xP = new DRange(GripR.X, GripR.X + PLIERLEN);
						_plierOverlap += PlineExtensions.GetOverlap(list, xP.InflatedL(0.5),
							-GripR.Y + Outline.Bound.YMax - DIST_STOP_TO_BGZERO);
					}
				}

				return _plierOverlap;
			}
		}

		private double PlierLength => Plier == EPlier.Double ? PLIERLEN * 2 : PLIERLEN;

		/// <summary>
		/// For a single 44-long plier, the warning covers overlaps from 33 to 41.8 and the error
		/// anything below 33. With Double (88) these bounds double.
		/// </summary>
		public bool WarnWeakErgoPlier => PlierOverlap <= PlierLength * 0.95 && PlierOverlap >= PlierLength * 0.75;

		public bool ErrNoErgoPlier => PlierOverlap < PlierLength * 0.75;

		/// <summary>
		/// Places the centre half the outline width plus 50 inside the stroke end. Left uses the
		/// left stroke minimum; Right and Middle use the right stroke maximum.
		/// </summary>
		public double PCenterX =>
			FX.Cached(ref mPCenterX, () =>
			{
				var mach = mTech.FMachine;
				var bound = Outline.Bound;

				var res = mSide == ESide.Left
					? mach.BGData.XStrokeL.Min + bound.Width / 2 + 50
					: mach.BGData.XStrokeR.Max - bound.Width / 2 - 50;
				
				return res.RoundN();
			});

		public EPlier Plier{
			get {
				return mPlier;
			}
			set {
				var p = mPlier;
				// Set returns false when the value is unchanged, so nothing is invalidated.
				// Switching to Double turns regrip off and resets the grip of the side not used
				// before.
				if (!mPlier.Set(value)) return;

				if (mPlier == EPlier.Double)
				{
					mRegrip = false;
					if (p == EPlier.Left)
					{
						mGripR = Point2.Nil;
					}
					else
					{
						mGripL = Point2.Nil;
					}
				}

				Redo();
			}
		}

		public bool Regrip{
			get {
				// Always false with Double, whatever mRegrip holds.
				return mRegrip && mPlier != EPlier.Double;
			}
			set {
				// After Redo, resets the grip opposite the selected plier.
				if (!mRegrip.Set(value)) return;
				Redo();
				if (mPlier == EPlier.Left)
				{
					mGripR = Point2.Nil;
				}
				else
				{
					mGripL = Point2.Nil;
				}
			}
		}

		public ESide Side{
			get {
				return mSide;
			}
			set {
				// The plier goes opposite the part side, and Middle leaves it unchanged. Because
				// mPlier is set directly, the Double handling in Plier does not run.
				if (!mSide.Set(value)) return;
				if (value == ESide.Left)
				{
					mPlier = EPlier.Right;
				}
				else if (value == ESide.Right)
				{
					mPlier = EPlier.Left;
				}

				mPCenterX = double.NaN;
				ResetCached();
				Redo();
			}
		}

		private void Redo()
		{
			// Grip points are kept; only the overlap cache is dropped below.
			mTech.Ops[0].Dirty(EFStatus.PartPartCrash |
			                   EFStatus.UJawCrash|
			                   EFStatus.LJawCrash|
			                   EFStatus.BladeCrash|	
			                   EFStatus.BGCrash|	
			                   EFStatus.FGCrash|	
			                   EFStatus.ENWCrash|
			                   EFStatus.ENWPlateCrash|
			                   EFStatus.ZBWBladeCrash|	
			                   EFStatus.TableCrash|	
			                   EFStatus.CFrameCrash|	
			                   EFStatus.ZBWFrameCrash|
			                   EFStatus.ZBWGaugingCrash|
			                   EFStatus.HornCrash|
			                   EFStatus.ENWCrashOverbend|
			                   EFStatus.ENWPlateCrashOverbend|
			                   EFStatus.UJawCrashOverbend|
			                   EFStatus.LJawCrashOverbend|
			                   EFStatus.GripperCrash|
			                   EFStatus.GripLJCrash|
			                   EFStatus.GripUJCrash|
			                   EFStatus.GripENWCrash|
			                   EFStatus.RotorCrash|
			                   EFStatus.RFrameCrash|
			                   EFStatus.StepList
			                   );
			mTech.Loading.Dirty();
			_plierOverlap = Double.NaN;
			mTech.DoNudge();
		}

		/// <summary>
		/// Will initiate side loading if possible.
		/// </summary>
		public bool TrySideLoad()
		{
			// Only a T7020 7K machine with a gauging outline no wider than ErgoLimit qualifies.
			// The default ErgoSide means Left. If choosing the side raises the loading error
			// count, the side goes back to Middle and the method returns false.
			var cnt = mTech.Loading.ErrorCount;
			if(!(mTech.FMachine is FoldMachine7K mach))return false;
			if (mTech.FMachine.Kind != FoldMachine.EKind.T7020) return false;
			if (mTech.Centering.GaugingOutline.Bound.XSpan.Length > mach.Settings.ErgoLimit) return false;
			var setti = mach.Settings.ErgoSide;
			
			Side = setti == default ? ESide.Left : ESide.Right;
			
			if (mTech.Loading.ErrorCount > cnt)
			{
				mTech.ErgoCentering.Side = ESide.Middle;
				return false;
			}

			return true;
		}

		private double GetY(double x)
		{
			// Returns the highest crossing on a vertical segment from Y 0 to 100, or
			// MaxOrDefault's fallback if there is none.
			var list = Outline.GetIntersections(new Point2(x, 0), new Point2(x, 100), true);
			return list.MaxOrDefault(a => a.Item1.Y);
		}
	}
}
