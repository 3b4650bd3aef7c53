using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	//.........................................................................................................
	public class FACBMeasure
	{
		//.........................................................................................................
		public enum EProblem
		{
			Unknown,
			None,
			TooNarrow,
			TooDeep,
			TooTall,
			NotInstalled,
			RadiusBend,
			TwoStageBend,
			UsingZBW,
			BladeCrash,
			UsingENW
		}

		//.........................................................................................................
		const float
			BladeZTolerance			= 5.0f,
			MinDistZDirection		=   143f,
			LACBBladeLaserDZ		=  4.75f,
			UACBBladeLaserDZ		= 224.36f,
			LACBLaserBGDZ			= 37.0f,
			MinFlange				= 14.0f,
			MaxSideY				= 135.0f,
			MaxSideDZ				= 182.0f;

		//.........................................................................................................
		readonly FoldOp				mOp;
		public bool					IsEnabled	{ get => mIsEnabled;		set => mIsEnabled	= value; }													bool mIsEnabled;
		public EProblem				Problem
		{
			get
			{
				if (mProblem == EProblem.Unknown)
					mProblem = GetProblem();
				return mProblem;
			}
			set => mProblem = value;
		}	EProblem mProblem;
		public Line3 Trace
		{
			get
			{
				if (mTrace != null)
					return mTrace;

				// Get nearest and farthest points on sheet in Y.
				// Special case: they'll be equal on material edges.
				var first = true;
				var pose = Pose;
				var nPt = Point3.Zero;
				var fPt = nPt;
				for(int i = 0; i < pose.Entries.Count; i++) { if (!mOp.IsAdjMoving(i)) continue;
					var entry = pose.Entries[i];
					if (entry.Ent is E3Plane pl)
					{
						var xfm = pl.Xfm * entry.XfmToMC;
						foreach (Point2 node in pl.GetContour(0).Nodes)
						{
							Point3 pt = node * xfm;
							// The first node seeds both extremes so an all-positive or
							// all-negative Z range still gives correct minimum and maximum.
							if (first) nPt = fPt = pt;
							if (pt.Z < nPt.Z) nPt = pt;
							if (pt.Z > fPt.Z) fPt = pt;
							first = false;
						}
						var vVec = pl.ThickVector * entry.XfmToMC;
						// Unless the thickness points down Y, the points are lifted to the top
						// face of the sheet.
						if (!vVec.Opposing(Vector3.YAxis))
						{
							// For progressive bends, need to make sure trace is on top of all tools, not just the bottommost foot
							nPt += vVec;
							fPt += vVec;
						}
					}
				}

				// Get the section of trace within reach of the observer
				Point3 bladePos = BladePos;
				var a = new Point2(nPt.Y, nPt.Z);
				var b = new Point2(fPt.Y, fPt.Z);
				var as_drawn = mOp.IsDownFold
					? @"M-38.5,147.75 H61.5 L44.5,247.75 H-192.5 Z"
					: @"M61.5,81.36 H-38.5 L-192.5,-18.64 H44.5 Z";
				var observerDummy = new Pline(as_drawn).Move(bladePos.Y, bladePos.Z);
				List<double> exes = observerDummy.
					GetIntersections(a, b).
					Select(tup => tup.Item1.LieOn(a, b)).
					ToList();
				// Adding 0 and 1 brackets the intersection parameters so the stretches from each
				// sheet end to the first crossing are also tested.
				exes.AddM(0,1);		// Ensure that we evaluate the outermost segments for hits
				exes.Sort();
				for (int i = 1; i < exes.Count; i++)
				{
					double t0 = exes[i - 1], t1 = exes[i];
					// Duplicate parameters, such as an endpoint that is also an intersection,
					// would give a zero-length interval, so they are skipped.
					if (t0.EQ(t1))
						continue;
				
					// If the center of this interval passes thru the observer, then this is the closest line segment
					var pt = ((t0 + t1) / 2).Along(a, b);
					// Only the first interval whose midpoint lies inside the observer is kept; if
					// none does, the full nearest-to-farthest line is returned.
					if (observerDummy.Contains(pt) == Hit.Inside)
					{
						Point3
							pT = t0.Along(nPt, fPt),
							qT = t1.Along(nPt, fPt);
						fPt = qT;
						nPt = pT;
						break;
					}
				}

				// The trace is a Y-Z profile, so X is forced to zero on both ends.
				nPt.X = fPt.X = 0;
				return mTrace = new Line3(nPt, fPt);
			}
		}	Line3 mTrace;
		public Point3 BladePos
		{
			get
			{
				FoldMachine fMachine = mOp.Tech.FMachine;

				if (mBladePos.IsNil)
				{
					// Let's assume it's at a standard location, without compensating for specific airGap or thickness
					double bladeY;
					var	cfg = mOp.Tech.Settings.ZBWConfig;
					if (mOp.IsDownFold)
					{
						bladeY = BladeYNeg;
						if (cfg.ZbwTRInstalled) bladeY -= 25; // ZBW Compensation
					}
					else
					{
						bladeY = BladeYPos;
						if (cfg.ZbwBRInstalled) bladeY += 25; // ZBW Compensation
					}
					mBladePos = Geo.P3(0, fMachine.MaxAirGap - 0.5, bladeY);
				}
				return mBladePos;
			}
		}	Point3 mBladePos = Point3.Nil;
		public DRange XSpan				
		{
			get
			{
				if (mXSpan.IsEmpty)
				{
					mXSpan = mOp.XSpanMC;
					// Trims a third of the span from each end, capped at 60; a 120 span keeps the
					// middle 40, a 600 span keeps 480.
					double margin = Math.Min(mXSpan.Length / 3f, 60f); // Lower and upper margin respectively.
					mXSpan = mXSpan.InflatedL(-margin);
				}
				return mXSpan;
			}
		}	DRange mXSpan = DRange.Empty;

		//.........................................................................................................
		double BladeYNeg
		{
			get
			{
				Bound3 bound = Bound;
				// The -147.75 here matches the top edge of the down-fold observer outline in
				// Trace, so blade Y and visible region stay consistent.
				const double first_safe_y = -147.75;
				// Highest blade Y that still keeps the upper laser at or below the first safe
				// height once sheet thickness is allowed for.
				double max_y = mOp.Thickness + Math.Abs(first_safe_y) - UACBBladeLaserDZ - LACBBladeLaserDZ;

				// If the bend is light and / or the Preposition Length is small, place the blade below the sheet. Otherwise, install it at the setSafeY location
				double bladeY = bound.ZMin - BladeZTolerance - LACBLaserBGDZ + LACBBladeLaserDZ;
				if (bladeY >= max_y)
				{
					// Check that we can get back to the required position in due time during the current stroke. Otherwise, push the blade down a little
					double firstSafeZ = max_y + UACBBladeLaserDZ;
					double delta = firstSafeZ - bound.ZMax;
					if (delta > 0) return max_y;
					return max_y + Math.Abs(delta) + BladeZTolerance;
				}
				return bladeY;
			}
		}

		//.........................................................................................................
		double BladeYPos
		{
			get
			{
				Bound3 bound = Bound;
				const double firstSafeY = -147.75;
				double minY = firstSafeY + LACBBladeLaserDZ + LACBLaserBGDZ;

				// If the bend is light and / or the Preposition Length is small, place the blade above the sheet. Otherwise, install it at the setSafeY location
				double bladeY = bound.ZMax + BladeZTolerance - UACBBladeLaserDZ;
				if (bladeY <= firstSafeY)
				{
					// Check that we can get back to the required position in due time during the current stroke. Otherwise, pull the blade up a little
					double delta = bound.ZMin - minY;
					if (delta > 0) return firstSafeY;
					return firstSafeY - Math.Abs(delta) - BladeZTolerance;
				}

				return bladeY;
			}
		}

		//.........................................................................................................
		Bound3 Bound
		{
			get
			{
				if (mBound.IsEmpty)
				{
					PoseSheet pose = Pose;
					for (int i = 0; i < pose.Entries.Count; i++) { if (!mOp.IsMoving(i)) continue;
						mBound.Union(pose.Entries[i].Bound);
					}
				}
				return mBound;
			}
		}	Bound3 mBound = Bound3.Empty;

		//.........................................................................................................
		[Used] FACBMeasure() { } // For Activator :/
		public FACBMeasure(FoldOp op)
		{
			mOp			= op;
			// Reading Problem here runs GetProblem at once, so IsEnabled starts true only for a
			// usable fold.
			IsEnabled	= (Problem == EProblem.None);
		}

		//.........................................................................................................
		public void Reset()
		{
			mProblem	= EProblem.Unknown;
			// Every cached value built from the pose is cleared so the next read rebuilds it;
			// mXSpan is not cleared.
			_pose		= null;
			mBound		= Bound3.Empty;
			mBladePos	= Point3.Nil;
			mTrace		= null;
			IsEnabled	= (Problem == EProblem.None);
		}

		//.........................................................................................................
		EProblem GetProblem()
		{
			Bound3 bounds = Bound;
			ZBWCarrierConfig cfg = mOp.Tech.Settings.ZBWConfig;

			if (mOp.IsDownFold && !cfg.ACBUInstalled) return EProblem.NotInstalled;
			if (!mOp.IsDownFold && !cfg.ACBLInstalled) return EProblem.NotInstalled;
			if (mOp.Angle > mOp.Tech.FMachine.TwoBladeFoldAngle) return EProblem.TwoStageBend;
			if (mOp.IsTwoPhaseFold || mOp.IsHem || mOp.IsTwoBladeFold || mOp.UseTwoStrokesForAirGap || mOp.TwoStepUsingXFeed)
				return EProblem.TwoStageBend;
			if (mOp.IsRadiusBend) return EProblem.RadiusBend;
			if (bounds.YMax >= MaxSideY) return EProblem.TooDeep;
			if (bounds.ZMax - bounds.ZMin >= MaxSideDZ) return EProblem.TooTall;
			// Trace is computed only after the cheaper bound checks have passed.
			if (Trace.Length < MinFlange) return EProblem.TooNarrow;
			if (mOp.UsesZBWTool && !cfg.ACBwithZBW) return EProblem.UsingZBW;
			if (mOp.UsesENWTool && !cfg.ACBwithENW) return EProblem.UsingENW;
			return EProblem.None;
		}

		//.........................................................................................................
		PoseSheet Pose { get => _pose ?? (_pose = mOp.GetPoseSheet(0.9)); }		PoseSheet _pose;
	}
}
