using Flux.Internal;
using System.Collections.Immutable;
using static Flux.Sheaf;

namespace Flux
{
	public partial class BGPlacer
	{
		public bool
			AllowQuadrant,
			AllowClampTangent = true,
			AllSharpSites,
			Extended = true,
			ConsiderAllFlexEdges,
			IgnoreDieSafetyY;

		public List<XLine> XLines => mXSpan;

		private double
			mDieSafetyY,
			mDieHeight;

		private BGPlacer[] mTandemPlacers;
		private BGPlacer2X[] mTandemPlacers2X;

		internal const double FrontSurfDelta = 0.1;

		private readonly BendTech mTech;
		private readonly BendMachine mMC;
		private BendOp mOp;
		private readonly double mHalfThick;
		private readonly bool mXManual;
		private Bound3 mBound;
		private const float MinContactLen = 10;
		private readonly List<Point3> mSnapLine;
		private List<XLine> mXSpan;
		private readonly bool mSnap;
		private int mnCurrentPair, mPreferredClamps = 1;
		private List<Internal.BGSitePair> mPairs;
		private List<Internal.BGSite> mSites = new();
		private int NForceSurface = -1;
		private int NForceBG = -1;

		public BGPlacer(BendTech tech, bool iGatherSnapLines = false)
		{
			mTech = tech;
			mMC = tech.BMachine;
			mXManual = mMC.BGXManual;
			mHalfThick = tech.Model.Baseplane.Thickness * 0.5;
			mTech.Model.MarkFlexShared();

			// For compatibility with tandem, translate the standard EBGClampStrategy enum to given tandem settings
			mPreferredClamps = tech.Settings.BGClampStrategy switch
			{
				EBGClampStrategy.ClampClamp => 2,
				EBGClampStrategy.ClampStop => 1,
				EBGClampStrategy.StopStop => 0,
				_ => tech.Model.IsExtrudedB ? 0 : 1,
			};

			if (iGatherSnapLines)
			{
				mSnapLine = new List<Point3>();
				mSnap = true;
			}
		}

		/// <summary>
		/// Setting the op resets every piece of per-op state. Cached pairs are dropped so the next
		/// AutoPlace gathers sites again. Die safety Y and die height are recomputed from the op's
		/// die mounts. The part bound is rebuilt from the zero pose sheet.
		/// </summary>
		public BendOp Op
		{
			get => mOp;
			set
			{
				mOp = value;
				mPairs = null;
				// Defaults are used when the op has no die mounts: safety Y is 0 and die height is
				// 100.
				mDieSafetyY = 0;
				mDieHeight = 100;
				
				if (mOp.DieMounts.Length > 0)
				{
					var bmount = mOp.DieMounts[0];
					var lbDie = (BDie)bmount.Tool;
					mDieSafetyY = lbDie.SafetyHalfWidth;

					var lbHemBlock = mOp.Setup.Mounts
						.Where(a => a.Tool is BDie && a.Tool.SplFlavor == BTool.ESplFlavor.HemBlock)
						.FirstOrDefault(a => a.XSpan.Overlaps(mOp.DieMounts[0].XSpan));

					// A hem block over the same X span as the first die, with its first parameter
					// equal to 1, replaces the safety Y. The new value is its mount Y plus the
					// width of its shape bound.
					if (lbHemBlock != null && lbHemBlock.Tool.SplParams[0].EQ(1))
						mDieSafetyY = lbHemBlock.MountPt.Y + new Bound2(lbHemBlock.Tool.Shape.Select(a => a.Bound)).Width;
					var lAdapter = bmount.Setup.GetAdapterMounts(bmount).FirstOrDefault(a => a.Tool.IsDVHolder);
					if (lAdapter != null)
					{
						var lDownstreamMounts = bmount.Setup.GetDownstreamMounts(lAdapter).Where(a => a.Tool is BDie).ToList();
						foreach (BendMount mountdie in lDownstreamMounts)
						{
							// Only dies under a DV holder that overlap one of the op's die mounts
							// in X can raise the safety line. The result is the largest of their
							// I-axis-adjusted safety half widths.
							if (!mOp.DieMounts.Any(a => mountdie.XSpan.Overlaps(a.XSpan))) continue;
							var ldie = (BDie)mountdie.Tool;
							var lVal = mOp.IAxisPosition + mountdie.MountPt.Y + ldie.SafetyHalfWidth;
							mDieSafetyY = Math.Max(mDieSafetyY, lVal);
						}
					}

					mDieHeight = mOp.DieHeight;

					// Required for cell machines, as we may end up setting the front surface
					// projection behind the die, causing crash detection to ignore it
					if (mMC.ECell != Sheaf.EBendCell.None)
					{
						// The 5 added here shifts the safety line and every site test that depends
						// on it. AddBGSite rejects clamp and support sites whose Y is below
						// mDieSafetyY + 1.
						mDieSafetyY += 5;
					}
				}

				// The union starts from an empty bound, so the result covers only the entries of
				// this op's zero pose sheet.
				mBound = Bound3.Empty;
				foreach(PoseSheet.Entry entry in mOp.ZeroPoseSheet.Entries)
					mBound.Union(entry.Bound);

				// In manual X mode each op starts with a fresh list. The gather routines then
				// append to it.
				if (mXManual) 
					mXSpan = new List<XLine>();
			}
		}

		public Point3[] SnapLines
		{
			get
			{
				// The snap list is filled as start and end pairs. Each pair is reordered so that
				// its lower X comes first, which assumes the list has an even count.
				Point3[] lArr = mSnapLine.ToArray();
				for (int i = 0; i < lArr.Length; i += 2)
					if (lArr[i].X > lArr[i + 1].X) lArr.Swap(i, i + 1);

				return lArr;
			}
		}

		/// <summary>
		/// Runs a full gather as a side effect, which replaces mSites. Yields only sites for the
		/// given gauge whose surface is a finger surface.
		/// </summary>
		public IEnumerable<Point3> GetClampPoints(int nGauge)
		{
			//NOTE: After running these we should (in theory) put the placer back the way it was.
			GatherAllSites();
			var surfs = mTech.BGSurfaces[nGauge];
			foreach (Internal.BGSite site in mSites)
				if (site.NBG == nGauge && surfs[site.NSurface] is FingerBGSurfDef)
					yield return site.Pt;
		}

		public IEnumerable<Drawing2> GetDebugEdgeLevels()
		{
			List<Internal.EdgeLevel> edgeSets = GatherEdgeLevels();
			foreach (Internal.EdgeLevel es in edgeSets)
			{
				Drawing2 dwg = new Drawing2();
				foreach (Pline pline in es.Output) dwg.Add(pline);
				yield return dwg;
			}
		}

		/// <summary>
		/// Assigning Op here resets the cached pairs. The result holds the distinct surfaces used
		/// by gauge n (n == 0 takes the first site of each pair, any other value the second), in
		/// ascending order.
		/// </summary>
		public int[] GetBGSurfaces(BendOp op, int n)
		{
			Op = op;
			GatherAllSites();
			mPairs = GatherSitePairs(mSites);
			HashSet<int> lSurfs = new HashSet<int>();
			foreach (Internal.BGSitePair p in mPairs)
			{
				int lIdx = n == 0 ? p.N1 : p.N2;
				// Singlet pairs have N2 == -1. For gauge 1 they add nothing.
				if (lIdx != -1) lSurfs.Add(mSites[lIdx].NSurface);
			}
			return lSurfs.Sorted().ToArray();
		}

		/// <summary>
		/// Places both gauges using only the given left and right surface lists. Pairs are ranked
		/// by eligibility, contact length and distance from the gauges' current X. This returns
		/// true even when every candidate crashes, in which case the best-ranked pair is applied
		/// anyway.
		/// </summary>
		private bool Reposition(BendOp op, List<int> lSurfs, List<int> rSurfs)
		{
			Op = op;
			var lXPos = (Op.MappingPt + Op.Gauges[0].Vec).X;
			var rXPos = (Op.MappingPt + Op.Gauges[1].Vec).X;
			var oldLSurf = Op.Gauges[0].NSurface;
			var oldRSurf = Op.Gauges[1].NSurface;

			// Gather all geometrically viable sites
			GatherAllSites();

			// Remove all site pairs that we are NOT dealing with to save work.
			for (int i = mSites.Count - 1; i >= 0; i--)
			{
				Internal.BGSite site = mSites[i];
				bool check = ((site.NBG == 0 && lSurfs.Contains(site.NSurface)) || (site.NBG == 1 && rSurfs.Contains(site.NSurface)));
				if (!check)
				{
					mSites.RemoveAt(i);
					continue;
				}
			}

			// Clamp-clamp pairs are allowed here, so a repositioned clamp setup can keep both
			// clamps.
			mPairs = GatherSitePairs(mSites, true);

			// Anything not having a pair is excluded as well...
			for (int i = mPairs.Count - 1; i >= 0; i--)
			{
				if (mPairs[i].N2 < 0)
				{
					mPairs.RemoveAt(i);
				}
			}

			if (mPairs.Count == 0)
			{
				return false;
			}

			//  Now, check to make sure that the surfaces are all the same classification
			BGSurfDef[] surfs = mTech.BGSurfaces[0];
			// When there is more than one candidate, surfaces whose definition type differs from
			// the current left surface are dropped. The list is walked backwards because items are
			// removed from it.
			if (lSurfs.Count > 1) for (int i = lSurfs.Count - 1; i >= 0; i--) if (surfs[oldLSurf].GetType() != surfs[lSurfs[i]].GetType()) lSurfs.RemoveAt(i);

			surfs = mTech.BGSurfaces[1];
			if (rSurfs.Count > 1) for (int i = rSurfs.Count - 1; i >= 0; i--) if (surfs[oldRSurf].GetType() != surfs[rSurfs[i]].GetType()) rSurfs.RemoveAt(i);

			// Now we re-sort the pairs, based on who is closest to the sides, penalizing whichever ones are not directly under these two sides.
			mPairs.Sort(new BGRepoSorter(mSites, lSurfs, rSurfs, lXPos, rXPos));

			for (int i = 0; i < mPairs.Count; i++)
			{
				Apply(mPairs[i]);
				if (!mOp.ErrBGCrash)
				{
					mTech.CodeDirty = true;
					return true;
				}
			}

			// We failed to place...
			Apply(mPairs[0]);
			return true;
		}

		/// <summary>
		/// Places gauge nbg on surface nSurf. When both gauges are engaged and the machine moves Y
		/// or Z together, both gauges are repositioned instead. When Y and Z both move together,
		/// the work is done by a full AutoPlace restricted to that surface.
		/// </summary>
		public bool AutoPlaceOne(BendOp op, int nbg, int nSurf)
		{
			bool engaged = op.Gauges.All(a => a.IsEngaged);
			if (engaged && (mMC.BGZTogether || mMC.BGYTogether))
			{
				// In reality right now we only support a solid BG which has all these features together
				// but if someone wants to get specific, we may need to revise this.
				List<int> lSurfs = new() { nSurf };
				List<int> rSurfs = new();
				if (mMC.BGYTogether)
				{
					rSurfs.Add(nSurf);
				}
				else
				{
					var surfs = mTech.BGSurfaces[nbg];
					var z = surfs[nSurf].GetZPosition();
					for (int i = 0; i < surfs.Length; i++)
					{
						if (surfs[i].GetZPosition().EQ(z, 0.001))
						{
							rSurfs.Add(i);
						}
					}
				}
				// Reposition expects the left list first. When gauge 1 was requested, the lists
				// are swapped so nSurf ends up on the right.
				if (nbg == 1) BA.Swap(ref lSurfs, ref rSurfs);
				return Reposition(op, lSurfs, rSurfs);
			}

			if (op != null) Op = op;
			if (mTech.BMachine.BGYTogether && mTech.BMachine.BGZTogether)
			{
				// NForceSurface filters sites inside GatherSitePairs. It is reset afterwards so
				// later placements are not restricted.
				NForceSurface = nSurf;
				var ret = AutoPlace(op, -1);
				NForceSurface = -1;
				return ret;
			}
			GatherAllSites();

			bool lIsValdano = mTech.BMachine.IsValdano;
			// The other gauge's current position relative to the mapping point. An engaged pair
			// must respect the X gap and the together and near constraints against it.
			Point3 lOtherY = (Point3)mOp.Gauges[1 - nbg].Vec;
			for (int i = mSites.Count - 1; i >= 0; i--)
			{
				Internal.BGSite site = mSites[i];
				Vector3 gpos = site.Pt - mOp.MappingPt + Geo.V3(0, 0, -site.ShiftDown);
				bool keep = site.NBG == nbg && site.NSurface == nSurf;
				if (engaged)
				{
					// We need to be far enough away from the other gauge in the X direction
					if (Math.Abs(gpos.X - lOtherY.X) < mMC.Gauges[0].GapToNext) keep = false;
					if (mMC.BGZTogether && !gpos.Z.EQ(lOtherY.Z, 0.01)) keep = false;
					if (mMC.BGYTogether && !gpos.Y.EQ(lOtherY.Y, 0.01)) keep = false;

					if (mMC.BGY1NearY2)
					{
						var lDist = lOtherY.Y - gpos.Y;
						// The Y difference is measured from the left gauge to the right one. For
						// gauge 1 the sign is flipped so that BGMaxYDiff is always checked in the
						// same direction.
						if (nbg == 1) lDist = -lDist;
						if (!mMC.BGMaxYDiff.Contains(lDist)) keep = false;
					}
				}
				if (!keep)
				{
					mSites.RemoveAt(i);
				}
			}

			if (mSites.Count == 0) return false;
			// Longest contact first. Ties go to the site furthest toward this gauge's own side:
			// lowest X for the left gauge, highest X for the right.
			if (nbg == 0)
			{
				mSites = mSites.OrderByDescending(a => a.ContactLength).ThenBy(a => a.Pt.X).ToList();
			}
			else
			{
				mSites = mSites.OrderByDescending(a => a.ContactLength).ThenBy(a => -a.Pt.X).ToList();
			}
			for (int i = 0; i < mSites.Count; i++)
			{
				Internal.BGSite site = mSites[i];
				Vector3 gpos = site.Pt - mOp.MappingPt + Geo.V3(0, 0, -site.ShiftDown);

				// A singlet pair is built only so its pullback can be computed for this one site.
				Internal.BGSitePair pair = new(mSites, i, -1, mOp.MappingPt.Z);
				Vector3 pull = Geo.V3(0, pair.ComputePullback(mOp, mSites), 0);

				mOp.Gauges[nbg].Set(gpos, nSurf, pull, true, site.Tangent, site.Penalty);
				if (!mOp.ErrBGCrash)
				{
					// After a successful placement the other gauge is pushed aside if it is now
					// within the X gap.
					NudgeOtherBG(1 - nbg);
					mTech.CodeDirty = true;
					return true;
				}
			}

			// No site avoided a crash. The best-ranked site is used with no pullback, and the
			// method still reports success.
			Internal.BGSite one = mSites[0];
			Vector3 gpos1 = one.Pt - mOp.MappingPt + Geo.V3(0, 0, -one.ShiftDown);
			mOp.Gauges[nbg].Set(gpos1, nSurf, Vector3.Zero, true, one.Tangent, one.Penalty);
			NudgeOtherBG(1 - nbg);
			mTech.CodeDirty = true;
			return true;
		}

		/// <summary>
		/// Keeps the two gauges at least GapToNext apart in X by moving gauge nOther 1 beyond the
		/// gap. Example: with the left gauge at X 100 and a gap of 150, the right gauge is moved to
		/// X 251.
		/// </summary>
		private void NudgeOtherBG(int nOther)
		{
			if (mOp.Gauges.Length != 2) return;
			var lLeft = mOp.Gauges[0];
			var lRight = mOp.Gauges[1];
			var lGap = mMC.Gauges[0].GapToNext;
			// Nothing moves when the spacing already exceeds the gap.
			if (lRight.Vec.X - lLeft.Vec.X > lGap) return;
			if (nOther == 1)
			{
				mOp.Gauges[1].Set(Geo.V3(lLeft.Vec.X + lGap + 1, lRight.Vec.Y, lRight.Vec.Z), Double.NaN, false);
			}
			else
			{
				mOp.Gauges[0].Set(Geo.V3(lRight.Vec.X - lGap - 1, lLeft.Vec.Y, lLeft.Vec.Z), Double.NaN, false);
			}
		}

		/// <summary>
		/// Chooses the pair whose sites are closest to the requested points, given relative to the
		/// mapping point. A nil point on one side means that side does not matter. If both are nil,
		/// the gauges are rested and false is returned.
		/// </summary>
		public bool AutoPlace(BendOp op, Point3[] close, int[] surfaces)
		{
			Op = op;
			if (close[0].IsNil && close[1].IsNil)
			{
				op.RestGauges();
				return false;
			}
			GatherAllSites();
			mPairs = GatherSitePairs(mSites);
			if (surfaces != null)
			{
				// With surfaces given, a pair must put gauge 0 on surfaces[0] and gauge 1 on
				// surfaces[1]. A singlet is checked against itself on both sides, so it never
				// matches both.
				mPairs.RemoveIf(pair =>
				{
					Internal.BGSite site1 = mSites[pair.N1];
					Internal.BGSite site2 = mSites[pair.N2 == -1 ? pair.N1 : pair.N2];
					int surf1 = site1.NBG == 0 ? site1.NSurface : -1;
					int surf2 = site2.NBG == 1 ? site2.NSurface : -1;
					if (surf1 != surfaces[0]) return true;
					if (surf2 != surfaces[1]) return true;
					return false;
				});
			}
			if (mPairs.Count == 0) return false;
			//	Look for matches 
			Apply(mPairs.MinBy(pair =>
			{
				// A side with a mismatched gauge keeps the 9999 penalty, so pairs using the wrong
				// gauges rank last but can still be chosen.
				double dist1 = 9999;
				double dist2 = 9999;
				Internal.BGSite site1 = mSites[pair.N1];
				Internal.BGSite site2 = mSites[pair.N2 == -1 ? pair.N1 : pair.N2];
				Vector3 mapping = (Vector3)Op.MappingPt;

				if (close[0].IsNil)
				{
					if (site1.NBG != 0) dist1 = 0;
                } else
				{
					if (site1.NBG == 0) dist1 = site1.Pt.DistTo(close[0] + mapping);
				}
				if (close[1].IsNil)
				{
					if (site2.NBG != 1) dist2 = 0;
				}
				else
				{
					if (site2.NBG == 1) dist2 = site2.Pt.DistTo(close[1] + mapping);
				}
				return dist1 * dist1 + dist2 * dist2;
            }));
			return true;
		}

		/// <summary>
		/// If the first attempt fails without quadrant sites, a fresh placer is tried that allows
		/// quadrant sites, all sharp sites and all flex edges. The new placer has AllowQuadrant
		/// set, so the retry cannot repeat itself.
		/// </summary>
		public bool AutoPlace(BendOp op = null, int nOption = -1)
		{
			var ret = AutoPlaceImp(op, nOption);
			// If this failed, and we've not tried, then we need to try all over 
			// again with a new quadrant config.
			if (!ret && !AllowQuadrant && Op != null)
				ret = new BGPlacer(mTech) { AllowQuadrant = true, AllSharpSites = true, Op = Op, ConsiderAllFlexEdges = true }.AutoPlace(op, nOption);

			return ret;
		}

		/// <summary>
		/// Handles tandem machines. Each half is placed with its own placer on its split tech, and
		/// the results are copied into gauges i*2 and i*2+1 of the combined op. The stop-stop
		/// preference is forced, and this always returns true.
		/// </summary>
		private bool AutoPlaceTandem(BendOp op, int nOption = -1)
		{
			mPreferredClamps = 0;
			// The split placers are rebuilt only when the operation count no longer matches, so
			// their cached state is reused between bends.
			if (mTandemPlacers == null || mTandemPlacers[0].mTech.Ops.Count != mTech.Ops.Count)
			{
				mTandemPlacers = mTech.SplitTandems().Select(a => new BGPlacer(a.BendTech)).ToArray(); ;
				if (mTech.BMachine.BGSystem == BendMachine.EBGSystem.T2AxisTandem)
				{
					// Only for 2X will we maintain some magic context on the op, otherwise not worth it.
					mTandemPlacers2X = mTandemPlacers.Select(a => new BGPlacer2X(a.mTech)).ToArray();
				}
			}

			// All gauges are rested first, so a half that fails to place is copied over in its
			// rest position.
			op.RestGauges();
			int nSeqNo = op.SeqNo;
			double tripGap = mTech.BMachine.TandemGap;

			// One trip, two trip...
			for (int i = 0; i < 2; i++)
			{
				var placer = mTandemPlacers[i];
				var trip = placer.mTech;
				// The half op is looked up by the combined op's sequence number. This assumes both
				// split techs keep the same numbering.
				var top = trip[nSeqNo];
				if (!placer.AutoPlace(top, nOption))
				{
					top.RestGauges();
				}
				if (mTandemPlacers2X != null)
				{
					mTandemPlacers2X[i].DoPlace();
				}
				for (int j = 0; j < 2; j++)
				{
					BGPos newPos = top.Gauges[j];
					op.Gauges[i * 2 + j].Set(newPos.Vec, newPos.NSurface, newPos.Pullback, newPos.IsEngaged, newPos.IsTangent, newPos.Poorness, true);
				}
			}
			return true;
		}

		/// <summary>
		/// Checks a candidate site against the gauge stroke and the die safety line before adding
		/// it. Support sites are lowered by half the thickness first. A site whose apex is outside
		/// the stroke survives only if its front surface is inside, and is then moved to just above
		/// the stroke's Z minimum.
		/// </summary>
		private void AddBGSite(Internal.BGSite site)
		{
			if (site.Support) site.Pt.Z -= mHalfThick;

			Bound3 bound = mMC.Gauges[site.NBG].Stroke;

			// We first test whether the actual apex of a point is inside the bounds.

			if (!bound.Contains(site.Pt))
			{
				BGSurfDef surf = mTech.BGSurfaces[site.NBG][site.NSurface];

				// We also test whether the front surface of that point is inside the bounds.
				// If it is, then we move the site onto the front surface.
				Point3 frontPt = site.Pt + Geo.V3(0, 0, surf.DZ);

				if (bound.Contains(frontPt))
				{
					site.Pt.Z = bound.ZMin + FrontSurfDelta;
				}
				else
				{
					return;
				} 
			}

			if (site.Clamp || site.Support)
			{
				// Clamp and support sites must sit at least 1 behind the die safety line unless
				// IgnoreDieSafetyY is set. Plain stop sites in front of the line are kept but
				// raised and marked to need pullback.
				if (!IgnoreDieSafetyY && site.Pt.Y < mDieSafetyY + 1) return;
			}
			else
			{
				// For debending applications, we want these sites if applicable.
				if (site.Pt.Y < mDieSafetyY + 1)
				{
					//	Z is currently the bottom of the table and we add half of the surface offset to make it the front of the BG
					// But then we have the offset of half thickness, hence
					site.Pt.Z += mTech.BGSurfaces[site.NBG][site.NSurface].DZ * 0.5 - mHalfThick + FrontSurfDelta;
					site.NeedPullback = true;
				}
			}
			mSites.Add(site);
		}

		/// <summary>
		/// Writes a pair onto the op's gauges relative to the mapping point, with both gauges
		/// sharing one pullback. For a singlet on a multi-gauge machine, the free gauge is parked,
		/// not engaged, at least 200 away in X.
		/// </summary>
		private void Apply(Internal.BGSitePair pair)
		{
			Internal.BGSite site1 = mSites[pair.N1];
			Vector3 pullback = new Vector3f(0, pair.ComputePullback(mOp, mSites), 0);

			// To be robotic compatible we must always have a backrest lift greater than 10.
			// It's possible that computation would yield a lesser amount due to clamp positions
			// and tangency.  Thus we use this as a 'safety' to ensure robotics works.
			// Note that under contact conditions this issue does not arise and the amount
			// is clamped to contact length. (XNMUL-250 for more info)
			if (mTech.Robotic)
				pullback.Y = Math.Max(pullback.Y, MinContactLen);

			Vector3 corLift1 = Geo.V3(0, 0, -site1.ShiftDown);

			int pen = site1.Penalty;
			// Quadrant pairs are given a penalty of at least 1.
			if (pair.Quadrant) pen = Math.Max(pen, 1);

			mOp.Gauges[site1.NBG].Set(site1.Pt - mOp.MappingPt + corLift1, site1.NSurface, pullback, true, site1.Tangent, pen, false, site1.Flex);

			if (pair.N2 >= 0)
			{
				Internal.BGSite site2 = mSites[pair.N2];
				Vector3 corLift2 = Geo.V3(0, 0, -site2.ShiftDown);
				mOp.Gauges[site2.NBG].Set(site2.Pt - mOp.MappingPt + corLift2, site2.NSurface, pullback, true, site2.Tangent, site2.Penalty, false, site2.Flex);
			}
			else
			{
				// Y together overrides all gap settings
				if (mMC.BGCount > 1)
				{
					// Example: with GapToNext 150 the parked gauge goes 200 away. The parked
					// offset is max(gap + 10, 200).
					double gap = Math.Max(mMC.Gauges[0].GapToNext + 10, 200);
					double yTogetherCompensation = mMC.BGYTogether ? 0 : 100;
					if (mMC.BGY1NearY2)
					{
						var yRange = mMC.BGMaxYDiff;
						// at this point, we know what Y has been placed, that's site1.
						if (site1.NBG == 0)
						{
							// With Y1 near Y2, the parked gauge's Y offset stays inside the
							// allowed range less MinContactLen. It never goes below 0.
							yTogetherCompensation = Math.Max(yRange.Max - MinContactLen, 0);
						}
						else
						{
							yTogetherCompensation = Math.Max(-yRange.Min - MinContactLen, 0);
						}
					}

					// -2 marks a parked gauge on a Y-together machine. -1 marks it otherwise.
					int surface = mMC.BGYTogether ? -2 : -1;
					if (site1.NBG == 0)
					{
						mOp.Gauges[1].Set(mOp.Gauges[0].Vec + Geo.V3(gap, yTogetherCompensation, 0), surface, pullback, false, false, 0);
						return;
					}
					mOp.Gauges[0].Set(mOp.Gauges[1].Vec + Geo.V3(-gap, yTogetherCompensation, 0), surface, pullback, false, false, 0);
				}
			}
		}

		/// <summary>
		/// Walks the sorted pairs from mnCurrentPair onward and stops at the first one without a
		/// gauge or stroke crash. Pairs are cached between calls, so calling again continues from
		/// the next option. nOption selects a single pair (modulo the count) and gives up if that
		/// pair fails.
		/// </summary>
		private bool AutoPlaceImp(BendOp op = null, int nOption = -1)
		{
			if (op != null) Op = op;
			if (mMC.IsTandem) return AutoPlaceTandem(Op, nOption);

			//	Get all of our trial positions ready
			if (mPairs == null)
			{
				GatherAllSites();
				mPairs = GatherSitePairs(mSites);
				mnCurrentPair = -1;
			}
			if (mPairs.Count == 0) return false;
			// Example: 5 pairs with nOption 7 sets the cursor to 1, so the loop tries pair 2.
			if (nOption != -1) mnCurrentPair = (nOption % mPairs.Count) - 1;

			//	Try to lay them out ... in order, from best to worst.
			bool back = Debug.GetBool(EDbg.ABOP);
			while (mnCurrentPair < mPairs.Count - 1)
			{
				Internal.BGSitePair pair = mPairs[++mnCurrentPair];
				Apply(pair);
				// With the ABOP debug flag set, the first pair is accepted whatever its crash
				// state.
				if ((!mOp.ErrBGorBGToolCrash && !mOp.ErrBGStroke) || back) return true;

				// This might be possible if there is another BG crash, but not a BG stroke crash.
				// In this case, we are actually OK, and what we need to do is compensate for 
				// BG pullback.  So we just apply pullback and re-test, and see what happens.
				(EBPhase, double) crash = mOp.GetCrashPhase(EBStatus.BGCrash | EBStatus.BGPunchCrash | EBStatus.BGDieCrash);
				// A crash during bending by more than 0.001, on a pair not already needing
				// pullback, gets one retry with pullback forced on.
				if (crash.Item1 == EBPhase.Bending && crash.Item2 > 0.001 && !pair.NeedPullback(mSites))
				{
					pair.PullbackFlag = true;
					Apply(pair);
					if (!mOp.ErrBGorBGToolCrash) return true;
				}
				if (nOption != -1) return false;
			}
			return false;
		}

		/// <summary>
		/// Rebuilds mSites from scratch in a fixed order: edge levels, flexes, sharp edges, walls.
		/// Site indices held by existing pairs become invalid after this call.
		/// </summary>
		private void GatherAllSites()
		{
			mSites = new List<Internal.BGSite>();
			List<Internal.EdgeLevel> edgeSets = GatherEdgeLevels();
			foreach (Internal.EdgeLevel edgeSet in edgeSets) GatherSite2Ds(edgeSet);
			GatherFlexSites();
			GatherSharpSites(50);
			GatherWallSites();

			if (mXManual)
			{
				// In manual X mode, only sites whose original Y lies within 1 of the part's
				// maximum Y are kept.
				mSites.RemoveIf(a => !a.PtOriginal.Y.EQ(mBound.YMax, 1));
			}
		}

		/// <summary>
		/// Finds finger-gauge clamp points where both finger circles touch the corner formed by the
		/// front and side segments. Each segment is offset by its circle's radius and shifted by
		/// that circle's centre. Their intersections are where the gauge origin can sit.
		/// </summary>
		private bool GatherClampedSite(Segment front, Segment side, BendTech.BGAndSurf bgs, Internal.EdgeLevel edge)
		{
			// Time to do our normal BG clamping thing... well not exactly, because we want to use a segment
			// as a straight-line contactor in this case instead of an AABB ...
			//	First we have to slog through a few things to make sure that we have the physical
			// xform right on the entire thing.
			FingerBGSurfDef def = bgs.Finger;
			bool inverted = def.Cen2.X < def.Cen1.X;

			Segment s1 = front.Offset(front.A.X < front.B.X ? def.Rad1 : -def.Rad1);
			s1 = s1.Xformed(Matrix2.Translation(-def.Cen1.X, -def.Cen1.Y));

			// A side segment that runs downward flips which way the side offset goes.
			if (side.A.Y > side.B.Y) inverted = !inverted;
			Segment s2 = side.Offset(inverted ? def.Rad2 : -def.Rad2);
			s2 = s2.Xformed(Matrix2.Translation(-def.Cen2.X, -def.Cen2.Y));
			var roots = s2.GetIntersections(s1, true);

			if (roots != null)
			{
				bool onarc = front.IsCurved || side.IsCurved;
				for (int i = 0; i < roots.Length; i++) AddBGSite(new Internal.BGSite(bgs, 1, Geo.P3(roots[i].X, roots[i].Y, edge.ZLevel), Penalty(edge.ZLevel)) { OnArc = onarc });
				return true;
			}
			return false;
		}

		/// <summary>
		/// Penalty by height: 1 below the die height minus half thickness, 2 above it plus three
		/// half thicknesses, and 0 in between.
		/// </summary>
		private int Penalty(double z)
		{
			if (z < mDieHeight - mHalfThick) return 1;	// 1 == collision with die cusp
			if (z > mDieHeight + 3 * mHalfThick) return 2;	// 2 == likely to have punch clamps around, and potential inconsequent deflection
			return 0;	// No particular penalty here
		}

		private int Penalty(E3Plane gauging, double z)
		{
			var lowerBound = new DRange(mDieHeight - mHalfThick, mDieHeight + 3 * mHalfThick);
			// Counts the bent flexes between this plane and each of the op's flexes, keeping the
			// smallest count. A plane at most one bent flex away gets a wider band of plus or
			// minus 20 around the die height.
			var bgFlexes = mOp.Flexes.Select(a => mTech.Model.FlexesBetween(gauging, a).Count(b => !mOp.ZeroPoseSheet.GetLie(b).IsZero())).Min();
			if (bgFlexes <= 1)
			{
				lowerBound = new DRange(mDieHeight - 20, mDieHeight + 20);
			}

			if (z > lowerBound.Max)
				return 2;

			if (z < lowerBound.Min)
				return 1;	// 1 == collision with die cusp
			
			return 0;	// No particular penalty here
		}

		/// <summary>
		/// Groups the outlines of planes whose thickness is along Z, and of unbent flexes, into
		/// edge levels. A level is keyed by Z within 1 and by down-swing state, and each level's
		/// stitcher collects the segments.
		/// </summary>
		private List<Internal.EdgeLevel> GatherEdgeLevels()
		{
			List<Internal.EdgeLevel> edgeSets = new List<Internal.EdgeLevel>();
			Internal.EdgeLevel GetEdgeLevel(double z, bool down)
			{
				Internal.EdgeLevel es = edgeSets.FirstOrDefault(b => b.DownSwing == down && b.ZLevel.EQ(z, 1));
				if (es == null) edgeSets.Add(es = new Internal.EdgeLevel { ZLevel = z, DownSwing = down });
				return es;
			}

			//	We dump everything topmost into one edge level. Then we will separate that into several
			// different edge sets by Z to ensure that each has profile consistency.
			PoseSheet zeroPS = mOp.ZeroPoseSheet;
			double topY = zeroPS.Bound.YMax;
			List<Segment> segs = new List<Segment>();
			for (int i = mTech.Ents.Length - 1; i >= 0; i--)
			{
				if (mTech.Ents[i] is not E3Plane plane || plane.IsFlangeInHole) continue;
				var xfm = zeroPS[i].XfmToMC;
				Vector3 thV = plane.ThickVector * xfm * 0.5;
				if (!thV.AlignedTo(Vector3.ZAxis)) continue;
				xfm = plane.Xfm * xfm;
				Pline outer = plane.TrueShape[0];

				double z = (outer[0].A * xfm + thV).Z;
				// Down swing is fixed XOR flipped, so flipping the op reverses which side is
				// treated as swinging down.
				bool down = mOp.IsFixed(plane) ^ mOp.IsFlipped;

				Internal.EdgeLevel currentLevel = GetEdgeLevel(z, down);
				segs.Clear();
				segs.AddRange(plane.TrueShape[0].Segs.Select(a => a * xfm));

				for (int j = 0; j < segs.Count; j++)
				{
					Segment seg = segs[j];
					if (seg.IsOverlap) continue;

					if (thV.Z < 0) seg = -seg;				// so that ccw arcs mean inner

					if (seg.A.Y < 0 || seg.B.Y < 0) continue;					// skip edges reaching below surface
					// Skips segments whose outward normal points up by more than 0.1.
					if (Vector2.UnitVec(seg.GetSlopeAt(0.5) + Math.PI * 0.5 * (plane.IsFlipped ? -1 : 1)).Y > FrontSurfDelta) continue;
					// Without finger gauges, arcs are kept only when their topmost point lies
					// within the segment, using the lie range 0.1 to 1.9.
					if (seg.IsCurved) if (!mMC.HasFingerGauges)
					{
						// We used to do some very fancy curve checking here to remove unviable arcs but now we settled with
						// an easier concept of simply not trying to take advantage of anything that isn't as flat as we'd like it.
						if (!DoubleExtensions.Between(seg.GetLie(seg.Center.MoveY(seg.Radius)), FrontSurfDelta, 1.9)) continue;
					}

					// In autotooling, short segments under 100 that sit in a notch are skipped,
					// meaning both neighbours rise above the segment by more than 1.
					if (mTech.IsAutotooling && seg.Length < 100)
					{
						double lMaxY = Math.Max(seg.A.Y, seg.B.Y) + 1;
						var prevSeg = segs[IntExtensions.Wrap(j, segs.Count, -1)];
						var nextSeg = segs[IntExtensions.Wrap(j, segs.Count, 1)];
						if (prevSeg.A.Y > lMaxY && nextSeg.B.Y > lMaxY) continue;
					}
					currentLevel.Stitcher.Add(seg);
				}
			}

			//	Same thing in reverse with flexes
			for (int i = mTech.Ents.Length - 1; i >= 0; i--)
			{
				if (mTech.Ents[i] is not E3Flex flex) continue;
				if (mOp.IsDeforming(i)) continue;
				if (!zeroPS.GetLie(flex).IsZero()) continue;
				Matrix3 xfm = zeroPS[flex.Leeward].XfmToMC;
				CoordSystem plugCS = flex.Socket * xfm;
				if (!plugCS.VecZ.AlignedTo(Vector3.ZAxis)) continue;
				double z = plugCS.Org.Z;
				bool down = mOp.IsFixed(flex) ^ mOp.IsFlipped;
				Internal.EdgeLevel currentLevel = GetEdgeLevel(z, down);

				CoordSystem socket = flex.Socket;
				Matrix3 xfm2 = Matrix3.To(ref socket) * xfm;

				var minDownY = new Bound2d(flex.Trims).YMin;

				foreach (var t in flex.OuterTrims.SelectMany(a=> a.Segs))
				{
					Segment seg = t;
					// Only straight flex trim edges steeper than the threshold are kept. The slope
					// limit is 0 by default and 1 with ConsiderAllFlexEdges. Purely vertical edges
					// give an infinite ratio and pass.
					if (seg.IsCurved || Math.Abs((seg.B.Y - seg.A.Y) / (seg.B.X - seg.A.X)) <= (ConsiderAllFlexEdges ? 1 : 0) + 1e-6) continue;

					Point3 minYend = seg.A * xfm2;
					Point3 maxYend = seg.B * xfm2;
					
					if (!ConsiderAllFlexEdges)
					{
						if (!minYend.Y.EQ(topY, 0.001)) continue;
						if (!maxYend.Y.EQ(topY, 0.001)) continue;
					} 
					else
					{
						// We want to have at least this be below the stock! they make ALOT of bad gauges that way.
						if (minYend.Y < 0) continue;
						if (maxYend.Y < 0) continue;
					}
					currentLevel.Stitcher.Add(new Segment((Point2)minYend, (Point2)maxYend));
				}
			}

			//	For any sets that have gotten entirely pruned away (like swingup edges), we chuck 'em.
			edgeSets.RemoveIf(a => a.Stitcher.IsEmpty);

			return edgeSets;
		}

		/// <summary>
		/// Adds stop and support sites on the crest of bent flexes whose axis runs along X and
		/// whose socket lies in front of Y 0. The crest is the topmost point of the outer arc,
		/// taken in the Y-Z plane.
		/// </summary>
		private void GatherFlexSites()
		{
			PoseSheet zeroPS = mOp.ZeroPoseSheet;
			double gap = mMC.Gauges[0].GapToNext;
			foreach (E3Flex flex in mTech.Ents.OfType<E3Flex>())
			{
				double lie = zeroPS.GetLie(flex);
				if (lie.IsZero()) continue;

				Matrix3 xfm = zeroPS[flex.Leeward].XfmToMC;
				CoordSystem plugCS = flex.Socket * xfm;

				if (plugCS.Org.Y < 0 || !Math.Abs(plugCS.VecX.X).EQ(1)) continue;

				// Processing: we want to find where the top of the spine's surface is at the given lie.
				Pline spine = flex.Spine.GetSpine(lie);
				if (spine.Count != 1) continue;
				if (spine[0].IsCurved)
				{
					Matrix3 xfm2 = Matrix3.From(flex.GetPlugCS(lie)) * Matrix3.To(ref plugCS);
					Segment outer = spine[0];
					outer = outer.Offset(outer.IsCCW ? -mHalfThick : mHalfThick);
					Point3 o0 = outer.A * xfm2, o1 = outer.Midpoint * xfm2, o2 = outer.B * xfm2;
					outer = new Segment(Geo.P2(o0.Y, o0.Z), Geo.P2(o1.Y, o1.Z), Geo.P2(o2.Y, o2.Z));
					if (outer.IsCurved)
					{
						var arcPoint = outer.Center.MoveX(outer.Radius);
						var arcPointLie = outer.GetLie(arcPoint);
						if (arcPointLie >= -0.001 && arcPointLie <= 1.001)
						{
							int pen = Penalty(plugCS.Org.Z);
							// Gauging Hangs over - end of gauge is basically 25% lower.
							CoordSystem xfmTail = flex.GetTailCS(1) * xfm;
							pen = Math.Min(pen, Penalty(xfmTail.Org.Z));
							// Gauging direction envelope is affected.
							if (Math.Abs(plugCS.VecY.Z) > 0.01 && Math.Abs(xfmTail.VecY.Z) > 0.01) pen = Math.Max(pen, 1);
							// Gauging Size envelope - Part backside BG problem.
							double bgMinWidth = 10;
							BDie die = mOp.UsedDie;
							// The minimum side offset is 70% of the V width, rounded and clamped
							// to 10 to 25. It is 10 when no die is used.
							if (die != null) bgMinWidth = (die.VWidth * 0.7).Round(0).Clamp(10, 25);
							// Flex BGs
							for (int i = 0; i < 2; i++)
							{
								foreach (Pline outerTrim in flex.OuterTrims)
								{
									Bound2 endPts = outerTrim.Bound;
									double xspan0 = plugCS.Org.X + endPts.XMin;
									double xspan1 = plugCS.Org.X + endPts.XMax;
									if (plugCS.VecX.X < 0)
									{
										xspan0 = plugCS.Org.X - endPts.XMax;
										xspan1 = plugCS.Org.X - endPts.XMin;
									}
									double xspan = xspan1 - xspan0;
									bool checkthick = !outer.IsCCW || outer.Bound.YMax.EQ((float)(mTech.Thickness + mOp.MappingPt.Z), 0.01);

									if (mSnap) mSnapLine.AddM(Geo.P3(xspan0, arcPoint.X, arcPoint.Y, xspan1, arcPoint.X, arcPoint.Y));
									if (mXManual && arcPoint.X > 3) mXSpan.Add(new XLine(xspan0, xspan1, arcPoint.X, arcPoint.Y, mMC));
									bool record = false;
									foreach (BendTech.BGAndSurf bgs in mTech.EnumBGSurf(mOp, true, false))
									{
										if (i == 1 == bgs.Support)
										{
											// A support surface is skipped when the flex's outside
											// radius would not fit within its DZ minus 2.
											if (i == 1 && flex.Radius + flex.Thickness > bgs.Flat.DZ - 2) continue;

											Bound3 bgBound = mMC.Gauges[bgs.NBG].Stroke;
											double px = arcPoint.X;
											double py = arcPoint.Y;
											double z = bgs.Flat.DZ * 0.5;

											double max = outer.GetSlopeAt(1);
											if (px >= mDieSafetyY + 1)
											{
												bool onTop = i == 0 ? max.EQ(Math.PI * 0.5, 0.0017) : max > Math.PI * 0.5 - 0.0017;
												if (onTop)
												{
													if (i == 0) py += z;
													else
													{
														if (lie.EQ(1))
															py -= flex.Radius + flex.Thickness * 0.5;
														else
															py += mHalfThick - outer.Radius;
													}

													if (mSnap) mSnapLine.AddM(Geo.P3(xspan0, arcPoint.X, py, xspan1, arcPoint.X, py));
													record = true;
												}
											}
											if (max.EQ(-Math.PI * 0.5, 0.0017))
											{
												py -= z;
												if (mSnap) mSnapLine.AddM(Geo.P3(xspan0, arcPoint.X, py, xspan1, arcPoint.X, py));
											}
											if (i == 1 && !record) continue;
											Internal.BGSite site = new Internal.BGSite(bgs, xspan, Geo.P3((xspan0 + xspan1) / 2, px, py), pen, false, checkthick, false, false);
											site.Flex = true;
											AddBGSite(site);
											if (xspan > bgs.Flat.DX * 2)
											{
												double lOfs = Math.Max(Math.Min((xspan - bgs.Flat.DX * 2) / 2, bgMinWidth), 2);
												// The side offset is shrunk so the two gauges' sites
												// stay at least the X gap apart. Example: an xspan
												// of 300 with gap 250 and offset 30 leaves 240, so
												// the offset becomes 24.
												if (xspan > gap + 2 && xspan - 2 * lOfs < gap) lOfs = (xspan - gap - 2) / 2;
												if (bgs.IsLeftBG)
												{
													site = new Internal.BGSite(bgs, xspan, Geo.P3(Math.Max(bgBound.XMin + 50, xspan0 + lOfs + bgs.Flat.DX / 2), px, py), pen,
														false, checkthick, false, false);
													site.Flex = true;
													AddBGSite(site);
												}
												else
												{
													site = new Internal.BGSite(bgs, xspan, Geo.P3(Math.Min(bgBound.XMax - 50, xspan1 - lOfs - bgs.Flat.DX / 2), px, py), pen,
														false, checkthick, false, false);
													site.Flex = true;
													AddBGSite(site);
												}
											}
											if (xspan > bgs.Flat.DX * 2 + 100)
											{
												if (bgs.IsLeftBG)
												{
													site = new Internal.BGSite(bgs, xspan, Geo.P3(Math.Max(bgBound.XMin + 50, xspan0 + bgs.Flat.DX / 2 + 50), px, py), pen, false, checkthick, false, false);
													site.Flex = true;
													AddBGSite(site);
												}
												else
												{
													site = new Internal.BGSite(bgs, xspan, Geo.P3(Math.Min(bgBound.XMax - 50, xspan1 - bgs.Flat.DX / 2 - 50), px, py), pen, false, checkthick, false, false);
													site.Flex = true;
													AddBGSite(site);
												}
											}
											if (Extended && xspan > bgs.Flat.DX * 4)
											{
												if (bgs.IsLeftBG)
												{
													site = new Internal.BGSite(bgs, xspan, Geo.P3(DoubleExtensions.Along(0.25, xspan0, xspan1), px, py), pen, false, checkthick, false, false);
													site.Flex = true;
													AddBGSite(site);
												}
												else
												{
													site = new Internal.BGSite(bgs, xspan, Geo.P3(DoubleExtensions.Along(0.75, xspan0, xspan1), px, py), pen, false, checkthick, false, false);
													site.Flex = true;
													AddBGSite(site);
												}
												if (bgs.IsLeftBG)
												{
													site = new Internal.BGSite(bgs, xspan, Geo.P3(DoubleExtensions.Along(0.3, xspan0, xspan1), px, py), pen, false, checkthick, false, false);
													site.Flex = true;
													AddBGSite(site);
												}
												else
												{
													site = new Internal.BGSite(bgs, xspan, Geo.P3(DoubleExtensions.Along(0.7, xspan0, xspan1), px, py), pen, false, checkthick, false, false);
													site.Flex = true;
													AddBGSite(site);
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds single-gauge pairs and all two-gauge pairs that meet the machine rules, sorted
		/// best first. NForceSurface and NForceBG filter the shared site list in place, which
		/// shifts mSites when that list is passed in.
		/// </summary>
		private List<Internal.BGSitePair> GatherSitePairs(List<Internal.BGSite> sites, bool allowClampClamp = false)
		{
			// In the event where they want a certain BG, we only get sites for that one BG
			int nOnly = -1;
			if (nOnly != -1) sites.RemoveIf(a => a.NBG != nOnly);
			if (NForceSurface != -1)
			{
				if (NForceBG != -1)
				{
					sites.RemoveIf(a => a.NSurface != NForceSurface && a.NBG == NForceBG); //BG should only be updated for a certain surface
				}
				else
				{
					sites.RemoveIf(a => a.NSurface != NForceSurface);
				}
			}

			bool lIsValdano = mMC.IsValdano;
			int siteCount = sites.Count;
			List<Internal.BGSitePair> pairs = new List<Internal.BGSitePair>();
			// Add singlets to the pair list right off the bat
			double zMap = mOp.MappingPt.Z;
			for (int i = 0; i < siteCount; i++)
			{
				// Gauge can only reach away from clamp if we're not doing one axis at a time
				if (nOnly == -1)
				{
					// Clamp and tangent sites cannot be used as singlets, because each needs a
					// partner. Quadrant sites are also excluded unless allowed.
					if (sites[i].Clamp) continue;
					if (sites[i].Tangent) continue;
					if (!AllowQuadrant) if (sites[i].Quadrant) continue;
				}
				pairs.Add(new Internal.BGSitePair(sites, i, -1, zMap));
			}

			var lIncludeZ = mMC.BGZTogether;
			var lIncludeY = mMC.BGYTogether;
			var lY1NearY2 = mMC.BGY1NearY2;

			// Add mates to the singlets to create doublets.
			for (int i = 0; i < siteCount; i++)
			{
				for (int j = i + 1; j < siteCount; j++)
				{
					Internal.BGSite gaugeA = sites[i];
					Internal.BGSite gaugeB = sites[j];
					if (gaugeA.NBG == gaugeB.NBG) continue;		// different sides
					// After the swap gaugeA is always the lower-numbered gauge, so the X gap test
					// expects gauge B to lie to the right.
					if (gaugeA.NBG > gaugeB.NBG) BA.Swap(ref gaugeA, ref gaugeB);
					if (gaugeA.Tangent && gaugeB.Tangent) continue;
					if (lIsValdano && !allowClampClamp && ((gaugeA.Clamp && gaugeB.Clamp) || !AllowClampTangent && !((!gaugeA.Clamp && !gaugeA.Tangent) || (!gaugeB.Clamp && !gaugeB.Tangent)))) continue;		// For Valdano, disallow clamp-clamp off the bat ... e.g. they want at least one BG to press on something.
					if (gaugeA.Tangent && !gaugeB.Clamp) continue;		// a tangent needs a clamp on the other side.
					if (gaugeB.Tangent && !gaugeA.Clamp) continue;		// a tangent needs a clamp on the other side.
					if (gaugeB.Pt.X - gaugeA.Pt.X < mMC.Gauges[gaugeA.NBG].GapToNext) continue;	// Too close on X
					if (lIncludeZ && !gaugeA.Pt.Z.EQ(gaugeB.Pt.Z, 0.01)) continue; // Z together was specified and check failed
					if (lIncludeY && !gaugeA.Pt.Y.EQ(gaugeB.Pt.Y, 0.01)) continue; // Y together was specified and check failed
					if (lY1NearY2)
					{
						var lDiff = gaugeB.Pt.Y - gaugeA.Pt.Y;
						// The Y range is checked only for adjacent gauges.
						if (!mMC.BGMaxYDiff.Contains(lDiff) && (gaugeB.NBG == gaugeA.NBG + 1)) continue;
					}
					pairs.Add(new Internal.BGSitePair(sites, i, j, zMap));
				}
			}
			pairs.Sort(new Internal.SitePairComparer(sites, mOp, mPreferredClamps));
			return pairs;
		}

		/// <summary>
		/// Adds sites along horizontal outline edges of planes tilted in Y and Z but not in X.
		/// Every site gathered here is dropped if their number exceeds maxSites.
		/// </summary>
		private void GatherSharpSites(int maxSites)
		{
			PoseSheet zeroPS = mOp.ZeroPoseSheet;
			double maxY = zeroPS.Bound.YMax;
			double thickness = mTech.Thickness;
			int startCount = mSites.Count;
			foreach (E3Plane plane in mTech.Ents.OfType<E3Plane>())
			{
				if (plane.IsFlangeInHole) continue;
				bool noFlexes = plane.Flexes.None();
				Matrix3 xfm = zeroPS[plane].XfmToMC;
				Vector3 thickVector = plane.ThickVector * xfm;
				if (!thickVector.X.IsZero() || thickVector.Z.IsZero() || thickVector.Y.IsZero()) continue;
				xfm = plane.Xfm * xfm;
				foreach (Segment seg in plane.TrueShape[0].Segs)
				{
					if (seg.IsOverlap) continue;
					var v1 = seg.A * xfm;
					var v2 = seg.B * xfm;
					if (!v1.Y.EQ(v2.Y, 0.001)) continue;
					if (!v1.Z.EQ(v2.Z, 0.001)) continue;
					if (v1.X > v2.X) BA.Swap(ref v1, ref v2);
					// Unless AllSharpSites is set, short edges under 200 on bent planes that are
					// not at the part's top Y are skipped.
					if (!AllSharpSites && !noFlexes && !v1.Y.EQ(maxY, thickness) && v2.X - v1.X < 200) continue;
					bool clampUseful = v1.Z < mDieHeight - FrontSurfDelta;
					if (mXManual && v1.Y > 3) mXSpan.Add(new XLine(v1.X, v2.X, v1.Y, v1.Z, mMC));
					double xspan = v1.DistTo(v2);
					if (thickVector.Y > 0)
					{
						v1 += thickVector;
						v2 += thickVector;
					}
					int pen = Penalty(plane, v1.Z);
					foreach (BendTech.BGAndSurf bgs in mTech.EnumBGSurf(mOp, true, true))
					{
						Bound3 bgBound = mMC.Gauges[bgs.NBG].Stroke;
						AddBGSite(new Internal.BGSite(bgs, xspan, v1.Midpoint(v2), pen, false, false, false, false));
						if (xspan > bgs.Flat.DX * 2)
						{
							if (mSnap) mSnapLine.AddM(Geo.P3(v1.X, v1.Y, v1.Z, v2.X, v2.Y, v2.Z));
							//	We want to tell the 'center' BGs ideally to support the part as far towards
							// the sharps (edges) as possible although we do allow free space if it would
							// help clear something ...
							if (bgs.IsLeftBG)
							{
								AddBGSite(new Internal.BGSite(bgs, xspan, Geo.P3(Math.Max(bgBound.XMin + 50, v1.X + bgs.Flat.DX / 2 + 2), v1.Y, v1.Z), pen,
									false, clampUseful, true, false));
							}
							else
							{
								AddBGSite(new Internal.BGSite(bgs, xspan, Geo.P3(Math.Min(bgBound.XMax - 50, v2.X - bgs.Flat.DX / 2 - 2), v2.Y, v2.Z), pen,
									false, clampUseful, true, false));
							}
						}
					}
				}
			}
			// If we have too many sites, e.g 'never' from imports, we drop them out, since
			// in the worst case it makes this routine too slow.
			if (mSites.Count > startCount + maxSites) mSites.RemoveRange(startCount, mSites.Count - startCount);
		}

		/// <summary>
		/// Adds a site on each upright wall that faces the gauges (a plane whose thickness runs
		/// along Y only, which GatherSharpSites skips). The gauge touches the wall's rear face at
		/// the height nearest the die height within the wall, across the wall's X span.
		/// </summary>
		private void GatherWallSites()
		{
			PoseSheet zeroPS = mOp.ZeroPoseSheet;
			foreach (E3Plane plane in mTech.Ents.OfType<E3Plane>())
			{
				if (plane.IsFlangeInHole) continue;
				Matrix3 xfm = zeroPS[plane].XfmToMC;
				Vector3 thickVector = plane.ThickVector * xfm;
				if (!thickVector.X.IsZero() || !thickVector.Z.IsZero() || thickVector.Y.IsZero()) continue;
				xfm = plane.Xfm * xfm;
				var pts = new List<Point3>();
				foreach (Segment seg in plane.TrueShape[0].Segs) { pts.Add(seg.A * xfm); pts.Add(seg.Midpoint * xfm); }
				var b = new Bound3(pts);
				double y = b.YMax + Math.Max(thickVector.Y, 0);
				if (y < 0) continue;
				double z = mDieHeight.Clamp(b.ZMin, b.ZMax);
				double xspan = b.XMax - b.XMin;
				if (mXManual && y > 3) mXSpan.Add(new XLine(b.XMin, b.XMax, y, z, mMC));
				int pen = Penalty(plane, z);
				foreach (BendTech.BGAndSurf bgs in mTech.EnumBGSurf(mOp, true, true))
					AddBGSite(new Internal.BGSite(bgs, xspan, Geo.P3((b.XMin + b.XMax) / 2, y, z), pen));
			}
		}

		/// <summary>
		/// Makes sites for one edge level: flat tops, peaks, arc crests, finger clamps and
		/// tangents. It then flags down-swing sites and merges short neighbouring sites at the top
		/// Y.
		/// </summary>
		private void GatherSite2Ds(Internal.EdgeLevel edgeSet)
		{
			double z = edgeSet.ZLevel;
			// We'll record how many BG sites we made in total
			int startCount = mSites.Count;
			int pen = Penalty(z);

			//	We also make a pass for the topmost plane in each edge plane and when we make BG gauge points for that bad boy,
			// we neglect to look at the neighbours because this is planar here.
			double maxY = edgeSet.Output.Max(a => a.Bound.YMax);

			foreach (var edgePl in edgeSet.Output)
			{
				for (int j = 0, m = edgePl.Count - 1; j <= m; j++)
				{
					Segment seg = edgePl[j];

					Point2 segA = seg.A;
					Point2 segB = seg.B;
					if (segA.X > segB.X) continue;
					double xAlign = seg.Length;
					if (xAlign < 1 && !seg.A.Y.EQ(mBound.YMax, 1)) continue;
					bool leftVertexClear, rightVertexClear;
					Segment ll;
					// A vertex is clear when the neighbouring segment rises no higher than it.
					// This keeps the gauge from hitting a wall next to the segment.
					leftVertexClear = j == 0 || (ll = edgePl[j - 1]).Bound.YMax < seg.A.Y + 0.001;
					rightVertexClear = j == m || (ll = edgePl[j + 1]).Bound.YMax < seg.B.Y + 0.001;

					if (segA.Y.EQ(segB.Y, 0.05) && !seg.IsCurved)
					{
						if (mSnap) mSnapLine.AddM(Geo.P3(segA.X, segA.Y, z, segB.X, segB.Y, z));
						if (mXManual && segA.Y > 3) mXSpan.Add(new XLine(segA.X, segB.X, segA.Y, z, mMC));
						foreach (BendTech.BGAndSurf bgs in mTech.EnumBGSurf(mOp, true, false))
						{
							Point2 segMid = seg.Midpoint;
							Bound3 bgBound = mMC.Gauges[bgs.NBG].Stroke;

							// Add an actual probe for BG support at the point, not ideal, but it's easier to do with this routine.
							if (leftVertexClear && rightVertexClear) AddBGSite(new Internal.BGSite(bgs, xAlign, Geo.P3(segMid.X, segMid.Y, z), pen, false, false, false, false));
							if (xAlign > bgs.Flat.DX * 2)
							{
								// Try to push the BG gauges as far as possible towards the ends.
								double ofs = Math.Max(50, (Math.Abs(bgs.Flat.Cen.X * 1.5)).RoundN());
								if (bgs.IsLeftBG)
								{
									double segx = Math.Max(bgBound.XMin + ofs, segA.X + bgs.Flat.DX / 2 + 2);
									segx = segx.Clamp(segA.X, segB.X);	// keep within the segment bounds
									AddBGSite(new Internal.BGSite(bgs, xAlign, Geo.P3(segx, segMid.Y, z), pen, false, false, false, false));
								}
								else
								{
									double segx = Math.Min(bgBound.XMax - ofs, segB.X - bgs.Flat.DX / 2 - 2);
									segx = segx.Clamp(segA.X, segB.X);	// keep within the segment bounds
									AddBGSite(new Internal.BGSite(bgs, xAlign, Geo.P3(segx, segMid.Y, z), pen, false, false, false, false));
								}
							}
							if (bgs.Flat.DX > 10)
							{
								// These edge sites overhang the segment end, leaving only 10 of
								// contact. NoMerge stops them from being combined with other
								// sites.
								if (bgs.IsLeftBG && leftVertexClear) AddBGSite(new Internal.BGSite(bgs, 10, Geo.P3(segA.X - bgs.Flat.DX / 2 + 10, segMid.Y, z), pen, false, false, false, false) { NoMerge = true });
								if (!bgs.IsLeftBG && rightVertexClear) AddBGSite(new Internal.BGSite(bgs, 10, Geo.P3(segB.X + bgs.Flat.DX / 2 - 10, segMid.Y, z), pen, false, false, false, false) { NoMerge = true });
							}
						}
					}

					if (j > 0)
					{
						// Brute-force check for tops
						Point2 o1 = seg.A;
						Segment pl = edgePl[j - 1];
						// A vertex higher than both neighbouring midpoints is a peak, and a clamp
						// site with contact length 1 is added there.
						if (seg.Midpoint.Y < o1.Y - FrontSurfDelta && pl.Midpoint.Y < o1.Y - FrontSurfDelta)
						{
							if (mSnap) mSnapLine.AddM(Geo.P3(o1.X - 1, o1.Y, z, o1.X + 1, o1.Y, z));
							foreach (BendTech.BGAndSurf bgs in mTech.EnumBGSurf(mOp, true, false))
							{
								AddBGSite(new Internal.BGSite(bgs, 1, Geo.P3(o1.X, o1.Y, z), pen, true, false, false, false));
							}
						}
					}

					if (seg.IsCurved)
					{
						Point2 op = seg.Center + Geo.V2(0, seg.Radius);
						if (op.Y.EQ(maxY, 0.001))
						{
							double lie = seg.GetLie(op);
							if (DoubleExtensions.Between(lie, 0.01, 0.99))
							{
								foreach (BendTech.BGAndSurf bgs in mTech.EnumBGSurf(mOp, true, false))
								{
									AddBGSite(new Internal.BGSite(bgs, 1, Geo.P3(op.X, op.Y, z), pen, false, false, false, false) { Quadrant = true });
								}
							}
						}
					}

					if (mMC.HasFingerGauges)
					{
						double angle = segA.AngleTo(segB);
						if (angle < 1.4 && angle > -1.4)
						{
							foreach (BendTech.BGAndSurf bgs in mTech.EnumBGSurf(mOp, false, false).Where(a => a.IsLeftBG))
							{
								double mindist = bgs.Finger.CenToCenDist;

								for (int i = j - 1; i >= 0; i--)
								{
									Segment line = edgePl[i];
									double dist = Math.Min(line.A.DistTo(segA), line.B.DistTo(segA));
									if (dist > mindist) break;  // lines further away will always be further away
									if (line.A.Y <= line.B.Y)
									{
										if (GatherClampedSite(seg, line, bgs, edgeSet)) break;	// should eliminate line groups as well
									}
								}
							}
						}
						if (angle < 1.4 && angle > -1.4)
						{
							foreach (BendTech.BGAndSurf bgs in mTech.EnumBGSurf(mOp, false, false).Where(a => !a.IsLeftBG))
							{
								double mindist = bgs.Finger.CenToCenDist;
								for (int i = j + 1; i <= m; i++)
								{
									Segment line = edgePl[i];
									double dist = Math.Min(line.A.DistTo(segB), line.B.DistTo(segB));
									if (dist > mindist) break;  // lines further away will always be further away
									if (line.B.Y <= line.A.Y)
									{
										if (GatherClampedSite(seg, line, bgs, edgeSet)) break;	// should break out of group scans for all intents and purposes
									}
								}
							}
						}

						double yDiff = segB.Y - segA.Y;
						if (!seg.IsCurved && !yDiff.EQ(0.0, 1) && angle < +1.05 && angle > -1.05)
						{
							bool iLeft = yDiff > 0;
							foreach (BendTech.BGAndSurf bgs in mTech.EnumBGSurf(mOp, false, false).Where(a => a.IsLeftBG == iLeft))
							{
								for (int i = -1; i <= +1; i++) GatherTangentialSite(seg, bgs, edgeSet, i);
							}
						}
					}
				}
			}

			int endCount = mSites.Count;
			if (edgeSet.DownSwing)
			{
				// If the plane is swung down, we designate the site as a 'down swing' site and this will wind up penalizing 
				// it quite greatly in the scheme of things ... because we want to only use those sites if there is no other 
				// viable choice at all.
				for (int i = startCount; i < endCount; i++)
				{
					Internal.BGSite site = mSites[i];
					site.IsDownSwing = true;
					mSites[i] = site;
				}
			}

			// Short top-level sites on the same gauge, surface and Z are merged when their
			// combined X span measures from 5 to DX - 1. The string key prevents adding duplicate
			// merged sites.
			HashSet<string> lExisting = new HashSet<string>();
			for (int i = startCount; i < endCount; i++)
			{
				Internal.BGSite site = mSites[i];
				FlatBGSurfDef flat = mTech.BGSurfaces[site.NBG][site.NSurface] as FlatBGSurfDef;
				if (flat == null || site.ContactLength > flat.DX / 2) continue;
				if (!site.PtOriginal.Y.EQ(maxY, 0.001)) continue;
				if (site.NoMerge) continue;
				DRange sp1 = site.XOriginalSpan;
				for (int j = startCount; j < i; j++)
				{
					var site2 = mSites[j];
					if (site2.NBG != site.NBG) continue;
					if (site2.NSurface != site.NSurface) continue;
					if (site2.ContactLength > flat.DX / 2) continue;
					if (!site2.PtOriginal.Y.EQ(maxY, 0.001)) continue;
					if (site2.NoMerge) continue;
					if (!site.PtOriginal.Z.EQ(site2.PtOriginal.Z)) continue; // We don't want to mod this stuff together if it's not at the same height
					var sp2 = sp1 + site2.XOriginalSpan;
					if (sp2.Length.Between(5, flat.DX - 1))
					{
						BendTech.BGAndSurf bgs = new BendTech.BGAndSurf(mTech, site.NBG, site.NSurface);
						Internal.BGSite newSite = new(bgs, sp2.Length, Geo.P3((sp2.Mid), site.PtOriginal.Y, site.PtOriginal.Z), site.Penalty, false, false, false, false);
						if (lExisting.Add(newSite.ToString()))
						{
							mSites.Add(newSite);
						}
					}
				}
			}
		}

		/// <summary>
		/// Puts a tangent site on the finger circle that suits the segment's slope. nPos -1, 0 and
		/// +1 place it near the start, at the middle, or near the end of the offset segment.
		/// </summary>
		private void GatherTangentialSite(Segment seg, BendTech.BGAndSurf bgs, Internal.EdgeLevel edge, int nPos)
		{
			// Segment lies to the left (in BG terms)
			FingerBGSurfDef def = bgs.Finger;
			double angle1 = Math.Atan2(Math.Abs(seg.B.Y - seg.A.Y), Math.Abs(seg.B.X - seg.A.X));
			double angle2 = Math.Atan2(Math.Abs(def.Cen1.Y - def.Cen2.Y), Math.Abs(def.Cen1.X - def.Cen2.X));
			// Segments flatter than the centre-to-centre line use circle 2, and steeper ones use
			// circle 1.
			double rad = angle1 < angle2 ? def.Rad2 : def.Rad1;
			Segment s1 = seg.Offset(seg.A.X < seg.B.X ? rad : -rad);
			Point2 cen = angle1 < angle2 ? def.Cen2 : (Point2)def.Cen1;
			s1 = s1.Xformed(Matrix2.Translation(-cen.X, -cen.Y));
			// Example: a 100-long segment gives min(0.25, 0.1) = 0.1. A 400-long one gives
			// min(0.1, 0.3) = 0.1.
			double pct = s1.Length < 200 ? Math.Min(25 / s1.Length, FrontSurfDelta) : Math.Min(40 / s1.Length, 0.30);
			Point2 v;
			switch (nPos)
			{
				case -1:
					v = s1.GetPointAt(pct);
					break;
				case +1:
					v = s1.GetPointAt(1 - pct);
					break;
				default:
					v = s1.Midpoint;
					break;
			}

			AddBGSite(new Internal.BGSite(bgs, 2, Geo.P3(v.X, v.Y, edge.ZLevel), Penalty(edge.ZLevel), true, false, false, false));
		}

		public BendMachine MC => mMC;

		public enum EKind
		{
			AutoTool,   // hard coded AT select sheet!, search ST_AT
			Interactive,// Used for gauging simulator
			BG2X // 2X BG machines
		}

		public struct XLine
		{
			public double
				X0,
				X1,
				Y,
				Z;

			public XLine(double x0, double x1, double y, double z, BendMachine mc)
			{
				X0 = x0;
				X1 = x1;
				Y = y;
				Z = z;

				// The X range is clipped to 5 inside the outer stroke limits of the first and last
				// gauges.
				if (X0 > X1) BA.Swap(ref X0, ref X1);
				X0 = Math.Max(X0, mc.Gauges[0].Stroke.XMin + 5);
				X1 = Math.Min(X1, mc.Gauges.Final().Stroke.XMax - 5);
			}
		}

		private class BGRepoSorter : IComparer<Internal.BGSitePair>
		{
			private List<Internal.BGSite> mSites;
			private List<int> mLSurfs, mRSurfs;
			private double mLXPos, mRXPos;

			public BGRepoSorter(List<Internal.BGSite> sites, List<int> lSurfs, List<int> rSurfs, double xLeft, double xRight)
			{
				mSites = sites;
				mLSurfs = lSurfs;
				mRSurfs = rSurfs;
				mLXPos = xLeft;
				mRXPos = xRight;
			}

			/// <summary>
			/// Ranks pairs: those with both surfaces eligible come first, then longer total contact
			/// (rounded to 20), then the smaller squared X move to the current gauge positions
			/// (rounded to 10000). N2 must be valid, because Reposition removes singlets before
			/// sorting.
			/// </summary>
			public int Compare(Internal.BGSitePair a, Internal.BGSitePair b)
			{
				// First - catch all the ineligible surface pairs
				var aEligible = mLSurfs.Contains(mSites[a.N1].NSurface) && mRSurfs.Contains(mSites[a.N2].NSurface);
				var bEligible = mLSurfs.Contains(mSites[b.N1].NSurface) && mRSurfs.Contains(mSites[b.N2].NSurface);
				if (aEligible != bEligible)
				{
					if (!aEligible) return 1;
					return -1;
				}

				// Second - rank them by contact length
				var aContact = (mSites[a.N1].ContactLength + mSites[a.N2].ContactLength).Round(20);
				var bContact = (mSites[b.N1].ContactLength + mSites[b.N2].ContactLength).Round(20);
				// swap order to be descending - thus negative of this comparison
				var compContact = -aContact.CompareTo(bContact);
				if (compContact != 0) return compContact;

				// Third - rank them by closeness in distance, e.g. move distance, to destination
				var aX = mSites[a.N1].Pt.X - mLXPos;
				var aY = mSites[a.N2].Pt.X - mRXPos;
				var aDist = aX * aX + aY * aY;  // no need for a square root
				var bX = mSites[b.N1].Pt.X - mLXPos;
				var bY = mSites[b.N2].Pt.X - mRXPos;
				var bDist = bX * bX + bY * bY;
				var compDist = aDist.Round(10000).CompareTo(bDist.Round(10000));
				return compDist;
			}
		}
	}
}
