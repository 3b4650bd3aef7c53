/*
 * Turns one straight slice polyline into an ordered list of points, each tagged with a laser
 * action, and uses that list for drawing, time estimates, hit tests and machine code. ComputeData
 * builds the list the first time Points or LaserPath is read. It picks the start and end sequences
 * from whether each end lies on the sheet edge, from the slice settings and from the direction of
 * travel. Reversing, Dirty and the relevant sheaf changes drop the cached list so the next read
 * rebuilds it. GenCode and AccumulateEst walk the same list and track whether the laser is on,
 * which decides between cutting and traversing moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public class SliceCut : LaserPathCut
	{
		private bool mEndsOnSheetEdge;
		private Point2[] mLaserPath;
		/// <summary>
		/// Slice line this cut belongs to; its layout supplies the microjoint settings read in
		/// ComputeData and OnSheafModified.
		/// </summary>
		private SheetSliceAdapter.SliceLine mOwner;
		/// <summary>
		/// Cached pierce condition, cleared by Dirty and by a pierce change in OnSheafModified.
		/// </summary>
		private LaserCondition _PC;

		private bool mStartsOnSheetEdge, mReverseDir;
		/// <summary>
		/// Null means the action list is not built yet; ComputeData fills it together with
		/// mLaserPath, so a null here means both are stale.
		/// </summary>
		private List<ActionPt> mPoints;

		public SliceCut(E2Pline e2p, CutConfig config, SheetSliceAdapter.SliceLine owner, bool startsOnSheetEdge, bool endsOnSheetEdge) : base(e2p, config)
		{
			mOwner = owner;
			mStartsOnSheetEdge = startsOnSheetEdge;
			mEndsOnSheetEdge = endsOnSheetEdge;
			Settings.OpenPlineProcess = Sheaf.EOpenPlineProcess.Cut;
			// SetFlags reads the sheet-edge fields, so it must run after they are assigned.
			SetFlags();
		}

		private SliceCut()
		{
		}

		[PostLoad]
		private void PostLoad()
		{
			// Flags are derived from the stored edge and direction fields, so they are recomputed
			// after loading.
			SetFlags();
		}

		private List<ActionPt> Points
		{
			get
			{
				if (mPoints == null)
					ComputeData();
				return mPoints;
			}
		}

		public bool EndsOnSheetEdge => mEndsOnSheetEdge;

		private Point2[] LaserPath
		{
			get
			{
				// Tests mPoints rather than mLaserPath because ComputeData always sets both
				// together.
				if (mPoints == null)
					ComputeData();
				return mLaserPath;
			}
		}

		public IEnumerable<Point2> MeasurePoints
		{
			get
			{
				// Yields both the thickness-measure points and the points where distance
				// regulation is switched off near a sheet-edge exit.
				foreach (var a in Points)
					if (a.Action == EAction.MeasureSheetThickness ||
					    a.Action == EAction.TurnDistanceRegulationOff)
						yield return a.Pt;
			}
		}

		public SheetSliceAdapter.SliceLine Owner => mOwner;

		public bool Reversed
		{
			get
			{
				return mReverseDir;
			}
			set
			{
				// The end-on-edge flag depends on direction, so it is recomputed, and the cached
				// path is dropped because ComputeData swaps the ends when reversed.
				if (mReverseDir != value)
				{
					mReverseDir = value;
					SetFlags();
					Dirty();
				}
			}
		}

		public EPierce Pierce
		{
			get => Settings.Pierce;
			set => Settings.Pierce = value;
		}

		public LaserCondition PierceCondition
		{
			get
			{
				if (_PC == null)
				{
					var p = Settings.Pierce;
					// With no pierce the result is null and nothing is cached, so each read checks
					// the settings again.
					if (p == EPierce.None)
						return null;
					_PC = Config.LaserPage.GetPC(p);
				}
				return _PC;
			}
		}

		public Int16 PierceDwell
		{
			get => Decal.Get<Int16>(mDecalStore, DE.PierceDwell);
		    set => Decal.Set(ref mDecalStore, DE.PierceDwell, value);
		}

		public bool StartsOnSheetEdge => mStartsOnSheetEdge;

		public void Draw()
		{
			Lux.Layer = ELayer.SpecialFill1;

			// Draw the circular pierce or time marker
			var ap = Points.First(a => a.TurnsLaserOn);
			// The first point that turns the laser on gets a pierce marker when it pierces with
			// regulation; a start that runs in from the sheet edge gets a plain circle instead.
			if (ap.Action == EAction.TurnLaserOnWithDistRegulation)
				TraceCutVM.DrawPiercePt(ap.Pt, Pierce, 6);
			else
				Lux.DrawPointMarker(ap.Pt, 3, 18, EPointMarker2D.SolidCircle);

			// arrows
			var ptList = LaserPath;
			Lux.DrawCosmeticArrows(ptList, true);

			// main cut path
			Lux.Layer = ELayer.Temp;
			Lux.Color = CC.GetUIColor();
			Lux.Draw(EDraw.Poly, ptList);

			// draw the microjoints
			foreach (var a in Points)
			{
				// Automatic joints show as yellow dots; microjoint ends show as pierce markers
				// because the laser is fired again there.
				switch (a.Action)
				{
					case EAction.AutomaticJoint:
						Lux.Layer = ELayer.Heart;
						Lux.Color = Color32.Yellow;
						Lux.DrawPointMarker(a.Pt, 6, 128, EPointMarker2D.SolidCircle);
						break;

					case EAction.MicrojointEnd:
						Lux.Layer = ELayer.SpecialFill1;
						TraceCutVM.DrawPiercePt(a.Pt, Pierce, 6);
						break;
				}
			}
		}

		/// <summary>
		/// Walks mPoints in order and times each segment between distinct neighbours after applying
		/// the atom transform. The laser state comes from the actions of the earlier points, so for
		/// the list [laser on, normal speed, laser off] both segments count as cutting, and a
		/// segment that starts after a laser-off counts as a traverse.
		/// </summary>
		public override void AccumulateEst(EstAccumulator eacc)
		{
			var lsOn = false;
			for (int j = 0, N = mPoints.Count; j < N; j++)
			{
				var ap = mPoints[j];

				if (j > 0)
				{
					var p0 = mPoints[j - 1].Pt;
					var p1 = mPoints[j].Pt;
					if (!p0.EQ(p1))
					{
						p0 *= eacc.Atom.Xfm;
						p1 *= eacc.Atom.Xfm;
						if (lsOn)
							eacc.Est.AccumulateTime(EST.CutTime, eacc.Dyn.ComputeCuttingTime(Pline.MakeLine(p0, p1), CC));
						else
							eacc.Est.AccumulateTime(EST.CutTime, eacc.Dyn.ComputeTraverseTime(p0, p1, true));
					}
				}

				switch (ap.Action)
				{
					case EAction.MeasureSheetThickness:
						// Each thickness measurement adds the machine Z change time, scaled by
						// 1000 and truncated, to the total time.
						eacc.Est[EST.TotalTime] += (int) (eacc.Machine.Cut.ZChangeTime*1000);
						break;
					case EAction.TurnLaserOnWithDistRegulation:
					case EAction.TurnLaserOnWithoutDistRegulation:
						lsOn = true;
						break;
					case EAction.TurnLaserOff:
						lsOn = false;
						break;
				}
			}

			eacc.Est[EST.CutLength] += (int) (CutLength*1000);

			// Full-path vaporization adds a pass over the whole polyline plus a traverse from P2
			// back to P1.
			if (Config.Vaporize == Sheaf.EVaporization.FullPath)
			{
				eacc.Est.AccumulateTime(EST.VaporizeTime, eacc.Dyn.ComputeCuttingTime(EntityPline.Pline, Config.LaserPage.VaporizeCond));
				eacc.Est[EST.VaporizeLength] += (int) (EntityPline.Pline.Perimeter*1000);
				eacc.Est.AccumulateTime(EST.TraverseTime, eacc.Dyn.ComputeTraverseTime(EntityPline.Pline.P2, EntityPline.Pline.P1));
				eacc.Est[EST.TraverseLength] += (int) (EntityPline.Pline.P2.DistTo(EntityPline.Pline.P1)*1000);
			}
		}

		public override Bound2 Bound => new Bound2(LaserPath);

		public override bool Crossing(Bound2 b, Matrix2 xfm = null)
		{
			// True as soon as any laser path segment crosses the bound, with the segment
			// transformed first when a matrix is given.
			for (int j = 1, N = LaserPath.Length; j < N; j++)
				if (xfm == null
					? b.CrossingLineSeg(LaserPath[j - 1], LaserPath[j])
					: b.CrossingLineSeg(LaserPath[j - 1]*xfm, LaserPath[j]*xfm))
					return true;
			return false;
		}

		/// <summary>
		/// Uses the polyline perimeter, so overtravel and joint gaps do not change the reported
		/// length.
		/// </summary>
		public override double CutLength => EntityPline.Pline.Perimeter;

		public override void Dirty()
		{
			mPoints = null;
			mLaserPath = null;
			_PC = null;
			PFire(EProp.CutLength);
			PFire(EProp.PierceCount);
		}

		public override double DistTo(Point2 pt)
		{
			// Nearest distance to any laser path segment; a path with fewer than two points leaves
			// double.MaxValue.
			var d = double.MaxValue;
			for (int j = 1, N = LaserPath.Length; j < N; j++)
				d = Math.Min(pt.DistToLineSeg(LaserPath[j - 1], LaserPath[j]), d);
			return d;
		}

		public override Point2 End
		{
			get
			{
				var p = Points;
				// ComputeData always adds a TurnLaserOff point last, so this is where the laser
				// stops, possibly beyond the polyline end because of overtravel.
				return p[p.Count - 1].Pt;
			}
		}

		public override bool Flip(bool really)
		{
			if (really)
				Reversed = !Reversed;
			// Flipping is always allowed; the direction changes only when really is set.
			return true;
		}

		public enum EAction
		{
			None,
			TurnLaserOnWithDistRegulation,
			TurnLaserOnWithoutDistRegulation,
			TurnDistanceRegulationOn,
			TurnDistanceRegulationOff,
			MeasureSheetThickness,
			ToNormalSpeed,
			TurnLaserOff,
			AutomaticJoint,
			MicrojointStart,
			MicrojointEnd,
		}

		/// <summary>
		/// Stores the coordinates as plain doubles; Pt builds a new Point2 on each read.
		/// </summary>
		struct ActionPt
		{
			public EAction Action;
			public double X, Y;

			public ActionPt(Point2 pt, EAction actions)
			{
				X = pt.X;
				Y = pt.Y;
				Action = actions;
			}

			public Point2 Pt => new Point2(X, Y);

			public bool TurnsLaserOn
			{
				get
				{
					return Action == EAction.TurnLaserOnWithDistRegulation ||
					       Action == EAction.TurnLaserOnWithoutDistRegulation;
				}
			}
		}

		public override void GenCode(ICodeGenerator cg)
		{
			// Vaporizing happens only when the first point is a regulated pierce, that is, not for
			// an entry from the sheet edge that begins with a measurement.
			if (Points[0].Action == EAction.TurnLaserOnWithDistRegulation)
			{
				// vaporize point upon request
				var s = Settings;
				switch (Config.Vaporize)
				{
					case Sheaf.EVaporization.Pierce:
						cg.VaporizePoint(mPoints[0].Pt, s.VaporizePtRadius);
						break;

					case Sheaf.EVaporization.PierceAndApproach:
						if (mPoints.Count > 1)
						{
							var ptVap = mPoints[0].Pt;
							var ptOut = mPoints[1].Pt;
							// When the first move is shorter than 10, the approach line is
							// vaporized as well, then the laser goes off head-down and the head
							// returns to the pierce point so the loop below starts from there.
							if (ptVap.DistTo(ptOut) < 10)
							{
								if (s.VaporizePtRadius > 0.001)
									cg.VaporizePoint(mPoints[0].Pt, s.VaporizePtRadius);
								cg.VaporizePline(Pline.MakeLine(mPoints[0].Pt, mPoints[1].Pt));
								cg.TurnLaserOff(ICodeGenerator.ELaserOffType.HeadDown, 0);
								cg.LinearMoveTo(mPoints[0].Pt, ICodeGenerator.ESegmentPurpose.Traverse);
							}
							else
							{
								cg.VaporizePoint(mPoints[0].Pt, s.VaporizePtRadius);
							}
						}
						else
							{
								cg.VaporizePoint(mPoints[0].Pt, s.VaporizePtRadius);
							}
						break;
				}
			}

			// In full-path vaporization mode every laser-on uses the vaporize condition and no
			// pierce condition.
			var cc = (cg.InFullPathVaporizationMode) ? Config.LaserPage.VaporizeCond : CC;

			var pc = (cg.InFullPathVaporizationMode) ? null : PierceCondition;
			var lsOn = false;
			var turnsLSonReducedUI = false;

			for (int j = 0, N = mPoints.Count; j < N; j++)
			{
				var ap = mPoints[j];

				var flags = ICodeGenerator.ESegmentFlags.None;
				// The last segment suppresses automatic microjoints, and a segment that leads into
				// an AutomaticJoint point is flagged as a nano microjoint.
				if (j == N - 1)
					flags |= ICodeGenerator.ESegmentFlags.SupressAutoMJ;
				else if (mPoints[j + 1].Action == EAction.AutomaticJoint)
					flags |= ICodeGenerator.ESegmentFlags.NanoMJ;

				// Each point after the first is reached by a straight move, which counts as a cut
				// while the laser is on and as a traverse otherwise.
				if (j != 0)
				{
					cg.LinearMoveTo(ap.Pt, lsOn
						? ICodeGenerator.ESegmentPurpose.SheetSliceCut
						: ICodeGenerator.ESegmentPurpose.Traverse, flags);
				}

				switch (ap.Action)
				{
					case EAction.None:
						break;

					case EAction.MeasureSheetThickness:
						cg.MeasureSheetThickness();
						break;

					case EAction.ToNormalSpeed:
						// After a laser-on without regulation, normal speed is resumed with
						// regulation still off; TurnDistanceRegulationOn later restores it.
						cg.ChangeCuttingCondition(cc, (turnsLSonReducedUI)
							? ICodeGenerator.ELaserOnFlags.Default
							: ICodeGenerator.ELaserOnFlags.DistRegulationOff);
						break;

					case EAction.TurnLaserOnWithDistRegulation:
						cg.TurnLaserOn(pc, cc, ICodeGenerator.EKerfCorrection.None);
						lsOn = true;
						turnsLSonReducedUI = true;
						break;

					case EAction.TurnLaserOnWithoutDistRegulation:
						cg.TurnLaserOn(null, cc, ICodeGenerator.EKerfCorrection.None, ICodeGenerator.ELaserOnFlags.DistRegulationOff | ICodeGenerator.ELaserOnFlags.ReducedSpeed);
						lsOn = true;
						turnsLSonReducedUI = false;
						break;

					case EAction.TurnDistanceRegulationOn:
						cg.ChangeCuttingCondition(cc);
						break;

					case EAction.TurnDistanceRegulationOff:
						cg.ChangeCuttingCondition(cc, ICodeGenerator.ELaserOnFlags.DistRegulationOff);
						break;

					// Emits no command; it only makes the following moves count as traverses.
					case EAction.TurnLaserOff:
						lsOn = false;
						break;

					case EAction.MicrojointStart:
						cg.TurnLaserOff(ICodeGenerator.ELaserOffType.HeadDown, 0);
						lsOn = false;
						break;

					case EAction.MicrojointEnd:
						// The laser is pierced again after a microjoint, at reduced speed when a
						// reduced approach is configured.
						cg.TurnLaserOn(pc, cc, ICodeGenerator.EKerfCorrection.None,
							(Settings.ReducedApp > 0.000001)
								? ICodeGenerator.ELaserOnFlags.ReducedSpeed
								: ICodeGenerator.ELaserOnFlags.Default);
						lsOn = true;
						turnsLSonReducedUI = true;
						break;
				}
			}
		}

		public override Bound2 GetBound(Matrix2 xfm)
		{
			return new Bound2(LaserPath.Select(a => a*xfm));
		}

		public override void OnSheafModified(SH name)
		{
			base.OnSheafModified(name);

			switch (name)
			{
				// A pierce change affects only the cached condition, not the point geometry, so
				// the path is kept.
				case SH.Pierce:
					// make recompute expensive laser data
					_PC = null;
					PFire(EProp.PierceCount);
				    PFire(EProp.PierceCondition);
					break;
				case SH.SliceJointGapPart:
				case SH.SliceJointGapSheet:
				case SH.SliceMeasureDist:
				case SH.SliceOvertravel:
				case SH.SlicePierceDistFromPart:
				case SH.MicrojointSpacingOnSliceCut:
					
					Dirty();
					break;
				case SH.MicrojointType:
					// The microjoint type matters only when the spacing exceeds 5, the same
					// threshold ComputeData uses, so other changes leave the cache alone.
					if (Owner.Layout.Settings.Skeleton.MicrojointSpacingOnSliceCut > 5)
						Dirty();
					break;
			}
		}

		/// <summary>
		/// May lie before the pierce point, for example at the measure point, whereas LaserPath
		/// begins at the first laser-on point.
		/// </summary>
		public override Point2 Start => Points[0].Pt;

		protected override bool IsSliceCut => true;

		void ComputeData()
		{
			var ss = new SkeletonSettings(this);
			var sMeas = ss.SliceMeasureDist; // Regulation measure length
			var sOvertravel = ss.SliceOvertravel; // Regulation overtravel distance
			var sSheetMj = ss.SliceJointGapSheet;
			var sPartMj = ss.SliceJointGapPart;
			var sPierceDist = ss.SlicePierceDistFromPart;

			var p0 = EntityPline.Pline.P1;
			var p1 = EntityPline.Pline.P2;
			var sSE = mStartsOnSheetEdge;
			var sEE = mEndsOnSheetEdge;

			// The length is taken before any swap, and reversing does not change it.
			var dist = p0.DistTo(p1);
			// Swapping the ends and the edge flags lets the rest of the method work only in the
			// direction of travel.
			if (mReverseDir)
			{
				BA.Swap(ref p0, ref p1);
				BA.Swap(ref sSE, ref sEE);
			}
			var ang = p0.AngleTo(p1);

			mPoints = new List<ActionPt>();

			// When the slice is too small then we have already lost. But we will end up with a better user experience by reducing the measurement distance, avoiding all those possible needle errors that may occur.

			if (dist < sMeas + 0.1)
				sMeas = (float)(dist/2);
			// Example: a 10 long slice with a measure length of 20 gets a measure length of 5, and
			// a part gap of 8 becomes 5.
			if (dist < 2*sPartMj)
				sPartMj = (float)(dist/2);

			// Laser distance and laser perpendicular are adjusted after rough cutting, so we will not see the effect.
			// The first, single piercing will be affected.
			if (sSE)
			{
				// A sheet gap leaves uncut material at the edge, so the laser pierces that far
				// inside the sheet.
				if (sSheetMj > 0.000001)
				{
					mPoints.Add(new ActionPt(p0.RadialMove(sSheetMj, ang), EAction.TurnLaserOnWithDistRegulation));
				}
				else
				{
					// Example with measure length 20 and overtravel 5: measure at 20, start the
					// laser 5 outside the edge without regulation, reach normal speed at 10, then
					// regulation comes back on at 20.
					mPoints.Add(new ActionPt(p0.RadialMove(sMeas, ang), EAction.MeasureSheetThickness));
					mPoints.Add(new ActionPt(p0.RadialMove(sOvertravel, ang + Math.PI), EAction.TurnLaserOnWithoutDistRegulation));
					mPoints.Add(new ActionPt(p0.RadialMove(sMeas/2, ang), EAction.ToNormalSpeed));
					mPoints.Add(new ActionPt(mPoints[0].Pt, EAction.TurnDistanceRegulationOn));
				}
			}
			else
			{
				var turnedLSon = false;
				if (sPierceDist > 0.000001)
				{
					// Example: a pierce distance of 3, a part gap of 1 and length 100 pierce at 4,
					// then cut back to 1, where normal speed starts; the pierce is capped at half
					// the length.
					mPoints.Add(new ActionPt(p0.RadialMove(Math.Min(sPierceDist + sPartMj, 0.5*dist), ang), EAction.TurnLaserOnWithDistRegulation));
					turnedLSon = true;
				}
				mPoints.Add(new ActionPt((sPartMj > 0.000001) ? p0.RadialMove(sPartMj, ang) : p0, turnedLSon ? EAction.ToNormalSpeed : EAction.TurnLaserOnWithDistRegulation));
			}

			// Intermediate microjoints
			var mjSpc = ss.MicrojointSpacingOnSliceCut;
			// Example: length 100 with spacing 30 gives 4 parts and joints at fractions 0.25, 0.5
			// and 0.75, reversed so they follow the direction of travel.
			if (mjSpc > 5 && mjSpc < CutLength + 0.000001)
			{
				var cParts = (int)Math.Ceiling(dist/mjSpc);
				var spc = Enumerable.Range(1, cParts - 1).Select(a => (float) a/cParts).ToList();
				if (mReverseDir)
					spc.Reverse();

				var pl = EntityPline.Pline;
				var config = Owner.Layout.Config.Settings;
				var useNano = config.EffectiveMicrojointType(Config.LaserPage) == Sheaf.EMicrojointType.Nano;

				if (!useNano)
				{
					// When the slice is not straight then this optimization is not appropriate. But it is unlikely that we are in a path where slice cuts are not straight.
					var widthMJ = config.WirejointWidth;
					var widthTapering = Settings.ReducedApp*Settings.AppLength;
					// Half the joint width as a fraction of the perimeter, negative when reversed
					// so each start comes before its end in travel. Example: width 2 and perimeter
					// 100 put the joint between 0.24 and 0.26.
					var wOff = widthMJ/pl.Perimeter*(mReverseDir ? -1 : 1)*0.5;
					foreach (var ml in spc)
					{
						mPoints.Add(new ActionPt(pl.GetPointAt(ml - wOff), EAction.MicrojointStart));
						mPoints.Add(new ActionPt(pl.GetPointAt(ml + wOff), EAction.MicrojointEnd));
						if (widthTapering > 0.001)
							mPoints.Add(new ActionPt(pl.GetPointAt(ml + wOff + widthTapering/pl.Perimeter*Math.Sign(wOff)), EAction.ToNormalSpeed));
					}
				}
				else
				{
					foreach (var ml in spc)
						mPoints.Add(new ActionPt(pl.GetPointAt(ml), EAction.AutomaticJoint));
				}
			}

			if (sEE)
			{
				if (sSheetMj > 0.000001)
				{
					// With a sheet gap, the laser stops that far short of the edge.
					mPoints.Add(new ActionPt(p1.RadialMove(sSheetMj, ang + Math.PI), EAction.TurnLaserOff));
				}
				else
				{
					// Without a gap, regulation goes off one measure length before the edge and
					// the cut runs past the edge by the overtravel.
					mPoints.Add(new ActionPt(p1.RadialMove(sMeas, ang + Math.PI), EAction.TurnDistanceRegulationOff));
					mPoints.Add(new ActionPt(p1.RadialMove(sOvertravel, ang), EAction.TurnLaserOff));
				}
			}
			else
			{
				if (sPartMj > 0.000001)
					p1 = p1.RadialMove(sPartMj, ang + Math.PI);
				mPoints.Add(new ActionPt(p1, EAction.TurnLaserOff));
			}

			// Create laser path
			mLaserPath = mPoints.SkipWhile(a => !a.TurnsLaserOn).Select(a => a.Pt).ToArray();
		}

		private void SetFlags()
		{
			// The end that the travel direction finishes on decides the flag: when reversed, that
			// is the polyline start.
			if (mReverseDir ? StartsOnSheetEdge : EndsOnSheetEdge)
				Flags |= ESFlags.EndOnSheetEdge;
			else
				Flags &= ~ESFlags.EndOnSheetEdge;
			Flags |= ESFlags.FullCut;
		}
	}
}
