/*
 * Flattens a sheet-metal model into a 2D drawing. Process validates the model, then tries up to
 * three stitching tolerances. Each pass rebuilds plane and bend-zone boundary segments in the flat
 * pose (ProcessEnts) and cancels the edges shared along each bend (MakeBendLimitLines). It then
 * stitches what remains into outlines (StitchContours), stopping at the first drawing whose
 * DoQuickMarkInOut returns true. Formings, markings and form hit points gathered during the passes
 * are added afterwards, followed by optional mirroring, angle flipping, alignment and laser
 * cleanup.
 */
using static Flux.EResult;

namespace Flux;

/// <summary>Unfolder for a sheet metal model</summary>
public class Unfolder
{
	readonly Model3 mModel;
	readonly PoseSheet mPose;
	Drawing2 mDwg;
	readonly List<Segment> mPlaneSegs = new();
	readonly List<Segment> mFlexSegs = new();
	readonly List<E2Bendline> mBendlines = new();
	readonly Dictionary<E2Bendline, E3Flex> mBendFlexMap = new();
	Layer2 mBendLayer;
	readonly List<(Pline outline, string layerName, Color32 color)> mFormings = new();
	readonly List<(Point2 center, string layerName)> mFormHits = new();
	readonly List<Pline> mMarkings = new();
	public bool AddBendLimitLines;

	public Unfolder(Model3 model)
	{
		mModel = model;
		mPose = new(mModel, PoseSheet.ETech.Model, true);
		mDwg = new Drawing2 { AreBendsSequenced = mModel.AreBendsSequenced };
	}

	public EResult Process(out Drawing2 dwg, EDoFlags flags)
	{
		dwg = null;
		if (mModel.HasLoops()) return ModelHasLoops;
		if (mModel.IsDisjoint()) return ModelDisjoint;

		mModel.GatherDoubleBends();

		// Unfolding in model coordinates forces no flipping and drops post-unfold alignment,
		// whatever the caller asked.
		if (flags.Has(EDoFlags.UseModelCS)) flags = (flags | EDoFlags.NeverFlipDrawing) & ~EDoFlags.AlignAfterUnfold;

		Drawing2 qmDwg = null;
		// Tolerances run from tight to loose; if no pass succeeds, qmDwg keeps the drawing from
		// the first, tightest pass.
		foreach (var threshold in new[] { 0.010, 0.050, 0.200 })
		{
			if (ProcessEnts(flags) is var res && res.IsBad()) return res;
			// A fresh drawing is needed once a pass has filled one, and it must exist before
			// MakeBendLimitLines writes bend limit lines into mDwg.
			if (mDwg.Entities.Any()) mDwg = new Drawing2 { AreBendsSequenced = mModel.AreBendsSequenced };
			dwg = mDwg;
			MakeBendLimitLines(threshold, flags);
			StitchContours(threshold);
			qmDwg ??= dwg;  // save 1st DQM
			if (dwg.DoQuickMarkInOut()) { qmDwg = dwg; break; }
			// Segments and bendlines are cleared so the next pass regathers them from scratch.
			mBendlines.Clear();
			mPlaneSegs.Clear();
			mFlexSegs.Clear();
		}
		mDwg = qmDwg;

		if (mFormings.Count > 0)
		{
			var centerLayer = mDwg.GetStdLayer(Layer2.EUse.FormCenter, "Form");
			_ = mDwg.GetStdLayer(Layer2.EUse.FormFootprint);
			foreach (var tuple in mFormings)
			{
				// A circle of radius 0.1 in the forming list becomes a single point on the
				// form-center layer instead of a footprint outline.
				if (tuple.outline.IsCircle && tuple.outline[0].Radius.EQ(0.1))
				{
					mDwg.Entities.Add(new E2Point(tuple.outline[0].Center) { Layer = centerLayer });
				}
				else
				{
					var layer = mDwg.GetLayer(tuple.layerName, tuple.color, Layer2.EUse.FormFootprint);
					mDwg.Entities.Add(new E2Pline(tuple.outline) { Layer = layer });
				}
			}
		}

		if (mMarkings.Count > 0)
		{
			var layer = mDwg.GetStdLayer(Layer2.EUse.Mark);
			foreach (var mark in mMarkings)
			{
				mDwg.Entities.Add(new E2Pline(mark) { Layer = layer });
			}
		}

		foreach (var tuple in mFormHits)
		{
			var layerName = tuple.layerName;
			if (layerName.IsBlank()) layerName = "Form";
			var centerLayer = mDwg.GetStdLayer(Layer2.EUse.FormCenter, layerName);
			mDwg.Entities.Add(new E2Point(tuple.center) { Layer = centerLayer });
		}

		if (!flags.Has(EDoFlags.NeverFlipDrawing))
		{
			if (mModel.MirrorAfterUnfold)
			{
				mDwg.Entities.ForEach(a => a.XForm(Matrix2.HMirror));
				// Mark in/out is rerun after the mirror, which reverses the winding of every loop.
				mDwg.DoQuickMarkInOut(true);
			}

			if (mModel.FlipAnglesAfterUnfold)
				mDwg.Entities.OfType<E2Bendline>().ForEach(a => a.Angle = -a.Angle);
		}

		if (flags.Has(EDoFlags.AlignAfterUnfold))
			mDwg.RotateHorizontal();

		if (!flags.Has(EDoFlags.UseModelCS))
			SanitizeForLaser();

		return OK;
	}
	/// <summary>
	/// Maps the bend zone's trim loops into the drawing, shifted so their lowest point sits at y =
	/// 0. It also builds one bendline from where the trims cross the line y = FlatLength/2.
	/// </summary>
	void AddFlexLoops(E3Flex ef)
	{
		var xfmToWC = Matrix3.To(ef.Socket);
		var m = xfmToWC * mPose[ef].XfmToMC;

		var minY = new Bound2d(ef.Trims).YMin;
		foreach (var p0 in ef.Trims)
		{
			var p = p0.Clone().Move(0, -minY);
			Xform(p, m, mFlexSegs);
		}

		// Get the list of Points where the Pline (nominal) contour intersects the horizontal line at y
		var y = ef.FlatLength / 2;
		var pts = ef.Trims.SelectMany(a => a.GetIntersections(new Point2(0, y), new Point2(10, y), true)).Select(a => a.Item1).OrderBy(a => a.X).ToList();
		// Strip out (co-linear) overlaps
		for (var i = pts.Count - 1; i >= 1; i--)
			if (pts[i].X.EQ(pts[i - 1].X)) pts.RemoveAt(i - 1);

		var n = pts.Count;
		if (n >= 4)
		{
			// When the first and last pairs of crossings are each under 1 apart and the span
			// between them exceeds 25 (500 × 0.05), the outer crossings are dropped; e.g. X = 0,
			// 0.5, 40, 40.6 keeps 0.5 and 40.
			if (pts[0].DistTo(pts[1]) < 1
			 && pts[n - 2].DistTo(pts[n - 1]) < 1
			 && pts[1].DistTo(pts[n - 2]) > 500 * 0.05)
			{
				pts.RemoveAt(0);
				pts.RemoveLast();
			}
		}

		// An odd count collapses to only the last crossing, e.g. three crossings leave one point.
		if (pts.Count % 2 == 1)
		{
			var ptLast = pts.Last();
			while (pts.Count > 1)
				pts.RemoveLast();
			pts.Add(ptLast);
		}

		// Transform the points into Drawing CS
		for (var i = 0; i < pts.Count; ++i)
			pts[i] = (pts[i] * m).ToPoint2();

		if (pts.Count == 0)
		{
			return;
		}

		var flexSpine = ef.Spine;
		// Mountain bends get a negative angle on the bendline.
		var bangle = flexSpine.Angle * (ef.IsMountain ? -1 : 1);
		var br = flexSpine.Radius;
		var fl = flexSpine.GetSpine(0).Perimeter;
		var eb = new E2Bendline(pts, bangle, ef.Thickness, br)
		{
			IsDoubleSheet = ef.IsDoubleSheet,
			FlatWidth = fl,
			IsPreBent = ef.IsPreBent,
			IsCoining = ef.IsCoining,
			Moniker = ef.Moniker
		};

		if (flexSpine is FlatBendSpine fbs) { eb.Kind = E2Bendline.EKind.FlatBend; eb.PrebendAngle = fbs.PrebendAngle; }

		var bp = mModel.Baseplane;
		if (ef.Leeward == bp || ef.Windward.Contains(bp)) // #496
			eb.Flags |= E2Flags.BendOnBaseplane;

		mBendlines.Add(eb);
		// Recorded so MakeBendLimitLines can exchange UID and SeqNo between the bendline and its
		// flex.
		mBendFlexMap.Add(eb, ef);
	}
	void AddPlaneLoops(E3Plane ep)
	{
		if (ep.IsShimPlane)
			return;

		var xfm = ep.Xfm * mPose[ep].XfmToMC;
		foreach (var c in ep.Contours)
		{
			// Contours split three ways: forming outlines, marking polylines, and ordinary
			// segments that later take part in stitching.
			if (c.IsConForming)
				mFormings.Add((c * xfm, "Footprint" , new Color32(0xFFE06000)));
			else if (c.IsConMarking)
				mMarkings.Add(c * xfm);
			else
				Xform(c, xfm, mPlaneSegs);
		}
		foreach (var form in ep.Formings)
		{
			if (form.Footprint.IsBlank())
				continue;

			if (form.IsEngraving)
				mMarkings.AddRange(form.Footprint.Select(a => a * xfm));
			else
			{
				// Has footprint
				var bigPline = form.Footprint.MaxBy(a => a.Area) * xfm;
				var ssd = bigPline.ShapeDesc;
				const double THRESH = 0.01;
				if (ssd.Id == ShapeId.Undefined)
					ssd = new OBBComputer(bigPline, THRESH).OBB.ShapeDesc;

				var pd = form.PatternDWG;

				// Without a pattern drawing, the footprint itself is drawn and one hit point goes
				// at its center on the forming's layer.
				if (pd == null)
				{
					mFormings.Add((bigPline, "Footprint", new Color32(0xFFE06000)));
					mFormHits.Add((ssd.Cen, form.Layer));
					continue;
				}

				var xf = Matrix2.Rotation(ssd.Angle) * Matrix2.Translation((Vector2)ssd.Cen);
				foreach (var hit in pd.Entities.OfType<E2Point>())
					mFormHits.Add((hit.Pt * xf, hit.Layer.Name));

				foreach (var p in pd.Entities.OfType<E2Pline>())
					mFormings.Add((p.Pline.Clone().Xform(xf), p.Layer.Name, p.Layer.Color));
			}
		}
	}
	/// <summary>
	/// Tests whether s0 lies along s1 within e, a squared distance. If so, the parts of each
	/// segment outside the overlap are appended as new segments so only the shared stretch cancels.
	/// For example, s1 from x=0 to 10 and s0 from 2 to 8 leave flex pieces 0–2 and 8–10 and no
	/// plane pieces.
	/// </summary>
	bool CheckSegment(Segment s0, Segment s1, double e)
	{
		if (s0.A.DistToLineSq(s1.A, s1.B) > e) return false;
		if (s0.B.DistToLineSq(s1.A, s1.B) > e) return false;
		var dx = s0.A.LieOn(s1.A, s1.B).Clamp();
		var dy = s0.B.LieOn(s1.A, s1.B).Clamp();
		// An s0 that projects to a single parameter on s1 has no overlap to cancel.
		if (dx.EQ(dy)) return false;

		// Ordering dx ≤ dy makes the split work whichever way s0 runs relative to s1.
		BA.Sort(ref dx, ref dy);
		if (!dx.IsZero()) mFlexSegs.Add(new Segment(s1.A, dx.Along(s1.A, s1.B)));
		if (!dy.EQ(1)) mFlexSegs.Add(new Segment(dy.Along(s1.A, s1.B), s1.B));

		if (AddBendLimitLines)
		{
			var hypoSeg = new Segment(dx.Along(s1.A, s1.B), dy.Along(s1.A, s1.B));
			mDwg.Entities.Add(new E2Pline(hypoSeg.ToPline()) { Layer = mBendLayer });
		}

		dx = s1.A.LieOn(s0.A, s0.B).Clamp();
		dy = s1.B.LieOn(s0.A, s0.B).Clamp();
		BA.Sort(ref dx, ref dy);
		if (!dx.IsZero()) mPlaneSegs.Add(new Segment(s0.A, dx.Along(s0.A, s0.B)));
		if (!dy.EQ(1)) mPlaneSegs.Add(new Segment(dy.Along(s0.A, s0.B), s0.B));

		return true;
	}
	void MakeBendLimitLines(double threshold, EDoFlags flags)
	{
		// CheckSegment compares squared distances, so the tolerance is squared: 0.05 becomes
		// 0.0025.
		var thre = threshold * threshold;

		if (AddBendLimitLines)
			mBendLayer = new("BendLimit", BA.Clr(0xFF80FF80), ELType.Solid, Layer2.EUse.Unknown);

		// Each untagged straight plane segment cancels against the first untagged straight flex
		// segment it overlaps. Pieces appended by CheckSegment are untagged and are checked too as
		// the loops reach them.
		for (var j = 0; j < mPlaneSegs.Count; ++j)
		{
			if (!mPlaneSegs[j].IsCurved && !mPlaneSegs[j].IsTagged)
				for (var k = 0; k < mFlexSegs.Count; ++k)
					if (!mFlexSegs[k].IsCurved && !mFlexSegs[k].IsTagged)
						if (CheckSegment(mPlaneSegs[j], mFlexSegs[k], thre))
						{
							mPlaneSegs[j] = mPlaneSegs[j] with { IsTagged = true };
							mFlexSegs[k] = mFlexSegs[k] with { IsTagged = true };
							break;
						}
		}
		// With shim planes present, coincident flex segments are also cancelled against each
		// other.
		var hasShim = mModel.Entities.OfType<E3Plane>().Any(a => a.IsShimPlane);
		if (hasShim)
		{
			for (var j = 0; j < mFlexSegs.Count; ++j)
			{
				if (!mFlexSegs[j].IsCurved && !mFlexSegs[j].IsTagged)
					for (var k = j + 1; k < mFlexSegs.Count; ++k)
						if (!mFlexSegs[k].IsCurved && !mFlexSegs[k].IsTagged)
							if (CheckSegment(mFlexSegs[j], mFlexSegs[k], thre))
							{
								mFlexSegs[j] = mFlexSegs[j] with { IsTagged = true };
								mFlexSegs[k] = mFlexSegs[k] with { IsTagged = true };
								break;
							}
			}
		}

		mDwg.Entities.AddRange(mBendlines);

		// Updates $SeqNo for bend-order editing
		if (flags.Has(EDoFlags.UpdateSeqNo))
			foreach (var kv in mBendFlexMap)
			{
				// Links each flex to its bendline's UID and copies the flex's SeqNo onto the
				// bendline.
				kv.Value.BendlineUID = kv.Key.UID;
				kv.Key.SeqNo = kv.Value.SeqNo;
			}
	}
	EResult ProcessEnts(EDoFlags flags)
	{
		// Any entity that is not an E3Thick rejects the whole model.
		if (mModel.Entities.Any(a => a is not E3Thick))
			return NotSheetMetalModel;

		// When unfolding using the model's CS, use it for the pose
		if (flags.Has(EDoFlags.UseModelCS))
			mPose.ProcessCS = mModel.HandleCS;

		// A later tolerance pass gathers these again, so the previous pass's are dropped first.
		mFormings.Clear();
		mFormHits.Clear();
		mMarkings.Clear();
		mBendFlexMap.Clear();
		foreach (var e in mModel.Entities)
		{
			if (e is E3Plane ep)
				AddPlaneLoops(ep);
			else if (e is E3Flex ef)
				AddFlexLoops(ef);
		}
		return OK;
	}
	void SanitizeForLaser()
	{
		var count = 0;
		foreach (var e2p in mDwg.E2Plines)
		{
			var pline = e2p.Pline;
			PlineSanitizer.Clean(ref pline);
			// The drawing is marked dirty only when cleanup returned a different pline.
			if (pline != e2p.Pline)
			{
				e2p.Pline = pline.Freeze();
				++count;
			}
		}
		if (count > 0) mDwg.Dirty();
	}

	void StitchContours(double threshold)
	{
		var stitcher = new SegStitcher { Tolerance = threshold };

		// Tagged segments were cancelled as shared plane/flex edges, so only untagged ones are
		// stitched.
		stitcher.AddRange(mPlaneSegs.Concat(mFlexSegs).Where(a => !a.IsTagged));

		foreach (var p0 in stitcher.Output)
		{
			var p = p0.Cleanup(removeCollinear: true, threshold: BA.Testing ? 0.025 : 0.005);
			// Drops single-segment scraps with perimeter under 0.05 and closed two-segment
			// straight loops, which enclose no area.
			if (p.Count == 1 && p.Perimeter < 0.050 ||
				p.Count == 2 && p.IsClosed && !p.HasCurves)
				continue;

			SmallLoopCleaner.Process(ref p);

			mDwg.Entities.Add(new E2Pline(p));
		}
	}

	static void Xform(Pline p0, Matrix3 xfm, List<Segment> output)
	{
		foreach (var seg in p0.Segs)
		{
			var a = (seg.A * xfm).ToPoint2();
			// Arcs are transformed through start, midpoint and end so the three points still
			// define the arc; lines need only their ends.
			if (seg.IsCurved)
			{
				var b = (seg.B * xfm).ToPoint2();
				var m = (seg.Midpoint * xfm).ToPoint2();
				output.Add(new Segment(a, m, b));
			}
			else
			{
				var b = (seg.B * xfm).ToPoint2();
				output.Add(new Segment(a, b));
			}
		}
	}
}
