using System.Collections.Immutable;

namespace Flux;

/// <summary>
/// Fits a suction-cup gripper onto each group of bends by choosing a cup angle and, if needed, an
/// in-plane shift so the cups sit inside the part while the wrist stays within its Y limits.
/// </summary>
public class BRegripExpert
{
    private readonly BCellTech mCell;
    private readonly BendTech mTech;
    /// <summary>
    /// Cache of cup footprints keyed by gripper name, angle in degrees rounded to 0.1 and flip
    /// flag; cleared by GripperChanged so a new gripper never reuses stale outlines.
    /// </summary>
    private readonly Dictionary<String, ImmutableArray<Pline>> mCups = new();
    /// <summary>
    /// Cache of no-fit polygons keyed by plane UID plus the same gripper, angle and flip parts as
    /// the cups cache.
    /// </summary>
    private readonly Dictionary<String, ImmutableArray<Pline>> mNFP = new();
    private readonly Dictionary<E3Plane, Pline[]> _shapes = new();

    public BRegripExpert (BCellTech cell)
    {
        mCell = cell;
        mTech = cell.Tech;
    }


    /// <summary>
    /// Returns false without assigning anything when the gripper is not a plain cup gripper, a
    /// vacuum subgrip is set, or the part carries manual GRIPPERPOSF/GRIPPERPOSR entries.
    /// </summary>
    public bool TryAssignGripperXfms ()
    {
        //  Group the ops into chunks: flipped/unflipped and plane for each
        static Boolean Compare (BendOp h, BendOp i) =>
            h.NeedsFlipGrip == i.NeedsFlipGrip && h.GripperPlane == i.GripperPlane;

        //  Only apply to standard cup grippers that do not have
        //  a subgripper.
        var gripper = mCell.Gripper as BCupGrip;
        if (gripper == null || gripper.Magnetic || gripper is BFlexiGripper or BProfileGrip)
            return false;
        if (mTech.Settings.Cell.VacuumSubgrip)
            return false;

        //  If the gripper positions are manually set, then definitely don't
        //  do anything here.
        var dict = mTech.Owner.Info.Dict;
        if (dict.ContainsKey("GRIPPERPOSF") || dict.ContainsKey("GRIPPERPOSR"))
            return false;

        //  Unset gripconfig so we compute the cup angle right
        mCell.Pickup.GripConfig = null;

        //  Go thru the chunks and compute the xfm for each one.
        foreach (var rg in mTech.Ops.Split(Compare).ToList())
            if (!AssignGripperXfms (rg, gripper, false))
                return false;
        return true;
    }


    /// <summary>
    /// Returns the transform for the first angle whose footprint fits, or null when none fits and
    /// force is false. Every op must share op0's plane and flip state, because only op0's are used.
    /// </summary>
    public Matrix3? ComputeGripXfm (IReadOnlyList<BendOp> ops, BCupGrip gripper, Boolean dump = false, Boolean force = false)
    {
        //  Try the four gripper angles, if necessary.
        int[] MakeAngles (int start)  =>
            new[] { start, (start + 180) % 360, start == 0 || start == 180 ? 90 : 0,
                    start == 0 || start == 180 ? 270 : 180 };

        //  Figure out the plane we need to fit into.  If its shape is too complicated
        //  (i.e. more than 200 polylines), give up.
        var op0 = ops[0];
        var plane = op0.GripperPlane;
        var flip = op0.NeedsFlipGrip;
        var shape = plane.TrueShape;
        if (shape.Length > 200)
            return null;

        //  Coordinate system of the gripper rotated by the given angle, flipped
        //  onto the other side of the sheet if necessary.
        CoordSystem GripCS (Boolean flipped, Double angle)
        {
            // When flipped, the frame is turned over about X and lifted by the sheet thickness so
            // the cups sit on the opposite face.
            var gcs = CoordSystem.World * Matrix3.Rotation (EAxis.ZAxis, angle);
            if (flipped)
            {
                gcs *= Matrix3.Rotation (EAxis.XAxis, Math.PI);
                gcs += Geo.V3 (0, 0, op0.Tech.Thickness);
            }
            return gcs;
        }

        //  Start with the segments from the bends.  Flip the bend segments
        //  so they're consistent orientation-wise.
        List<(Point2, Point2, Int32, Boolean)> bd = new();
        var fences = new List<(Point2, Point2)>();

        //  Is the given point on the outside of all the fences?
        Boolean OutsideFences (Point2 center) =>
            fences.None (f => center.LeftOf (f.Item1, f.Item2));

        foreach (var op in ops)
        {
            var m = op.MappingPt;
            var m0 = m.Move (-500, 0, 0);
            var m1 = m.Move (500, 0, 0);
            var mid = m0.Midpoint (m1);
            var m2 = mid.Move (0, 50, 0);
            // Maps a point from the zero-pose machine frame into the plane's handle frame, so
            // every bend line is expressed in the same 2D space as the shape and footprint.
            var xfm = op.ZeroPoseSheet[(E3Thick) plane].XfmToMC.GetInverse() * Matrix3.From (plane.HandleCS);
            var v0 = xfm.Flatten (m0);
            var v1 = xfm.Flatten (m1);
            // Endpoints are ordered so that the point 50 units toward +Y of the mapping point lies
            // on the left; fences then always face the same way relative to each bend.
            if (!xfm.Flatten (m2).LeftOf (v0, v1))
                (v0, v1) = (v1, v0);
            bd.Add ((v0, v1, op.SeqNo + 1, op.NeedsHoldFromTop));
        }

        var poly = GetPlaneShape (plane);
        var shapeBound = new Bound2 (poly);
        var gripBound = gripper.FPBound;
        // Turns the start angle by 90 when the part's long side and the gripper's long side do not
        // match. For example, a 300x100 part with a 100x200 gripper starts at 90.
        var swap = shapeBound.Width > shapeBound.Height != gripBound.Width > gripBound.Height;
        var angles = swap ? MakeAngles (90) : MakeAngles (0);

        //  If any of the bends have a holdfromtop, use that to determine the initial
        //  angle we come in at.
        if (gripper.IsOffset)
        {
            var p = bd.IndexOf (a => a.Item4);
            if (p != -1)
            {
                var (pa, pb, _, _) = bd[p];
                var csrot = GripCS (flip, 0);
                var xfmrot = Matrix3.To (ref csrot);
                var vecrot = new Vector3 (gripper.Midpoint.X, gripper.Midpoint.Y, 0) * xfmrot;
                var rott = Math.Atan2 (vecrot.Y, vecrot.X).R2D();
                var col = Point2.Zero.SnapToLine (pa, pb);
                var ann = Point2.Zero.AngleTo (col).R2D();
                // Rounds the angle between the direction to the hold-from-top bend and the gripper
                // midpoint direction to the nearest multiple of 90, mirrored when flipped. For
                // example, a difference of 100 gives 90.
                var seqn = ((ann - rott).RoundN() % 360).Mod (360);
                seqn = ((seqn + 45) / 90 * 90 * (flip ? -1 : 1)).Mod (360);
                angles = MakeAngles (seqn);
            }
        }

        // Pass 1 accepts an angle only when the unshifted footprint center already fits. Pass 2
        // runs only after every angle has failed that test, and then searches for a shift.
        for (var pass = 1; pass <= 2; pass++)
        {
            foreach (var angle in angles)
            {
                //  Rotate by the current angle
                var rangle = angle.D2R();
                var cs = GripCS (flip, rangle);
                var xfm = Matrix3.To (ref cs);

                //  Fetch the rotated cups footprint
                var cups = GetCupsFootprint (gripper, rangle, flip);

                //  Find where the gripper midpoint and the footprint center end up.
                var cuo = new Point2 (-gripper.Midpoint.X, -gripper.Midpoint.Y);
                var cu0 = (Point2) (cuo * xfm);
                var fpcenter = (Point2) (Point3.Zero * xfm);
                var nfp = GetNFP (plane, gripper, rangle, flip);

                //  Try to fit the cups footprint against each bend, view from above.
                //  Keep track of any valid fences that we make.
                foreach (var (v0, v1, bendNo, needsHoldFromTop) in bd)
                {
                    // The fence is offset from the bend by the larger of the wrist-reach and
                    // tooling-clearance requirements. Die clearance applies to normal bends, punch
                    // clearance to hold-from-top bends.
                    var maxy = -cu0.SignedDistToLine (v0, v1);
                    var hgt = -fpcenter.SignedDistToLine (v0, v1);
                    var ymax = cups.Min (a => a.Nodes.Min (a => -a.SignedDistToLine (v0, v1)));
                    var angle0 = v0.AngleTo (v1) - Math.PI / 2;
                    double fy;
                    if (needsHoldFromTop)
                    {
                        var fyw = hgt - mCell.WristDownMaxY - maxy;
                        var fyp = hgt - op0.Setup.PunchYMin - ymax;
                        fy = Math.Max (fyw, fyp);
                    }
                    else
                    {
                        var fyw = hgt - mCell.WristMaxY - maxy;
                        var fyd = hgt - op0.Setup.DieYMin - ymax;
                        fy = Math.Max(fyw, fyd);
                    }
                    fences.Add ((v0.RadialMove (fy, angle0), v1.RadialMove (fy, angle0)));
                }

                //  First try the quick thing, and see if just reorienting the gripper
                //  can get us in the sheet.
                if (pass == 1)
                {
                    // The footprint center must not lie on the left of any fence, which is the
                    // side the wrist cannot reach.
                    if (fences.None (f => fpcenter.LeftOf (f.Item1, f.Item2)))
                    {
                        //  If the gripper center point is inside the nfp, then just
                        //  rotate the gripper instead of translating it and return that.
                        if (nfp.Any (a => a.QContains (fpcenter)))
                        {
                            if (dump)
                                DumpGripXfm (plane, gripper, rangle, flip, Vector2.Zero, bd, fences);
                            return xfm;
                        }
                    }
                }

                //  Otherwise, collect points along the segments of the nfp, plus the
                //  points just past each fence that lie inside the nfp.
                else
                {
                    var ptmeps = new List<Point2>();
                    foreach (var seg in nfp.SelectMany (a => a.Segs))
                    {
                        // Samples each no-fit segment about every 10 units, with between 1 and 10
                        // points per segment. For example, a 35-long segment gets 4 points.
                        var sct = (seg.Length/10).RoundN().Clamp (1, 10);
                        for (var i = 0; i < sct; i++)
                            ptmeps.Add (seg.GetPointAt ((double) i / sct));
                    }
                    foreach (var fence in fences)
                    {
                        var (pa, pb) = fence;
                        var col = fpcenter.SnapToLine (pa, pb);
                        var sgn = fpcenter.LeftOf (pa, pb) ? 1.0 : -1.0;
                        // Moves the candidate 1 unit along the line from the center toward its
                        // snap point, so the point clears the fence rather than lying on it.
                        col = col.RadialMove (sgn, fpcenter.AngleTo (col));
                        if (nfp.Any (a => a.QContains (col)))
                            ptmeps.Add (col);
                    }
                    // Sorting by distance means the first candidate that passes is the smallest
                    // shift.
                    ptmeps = [.. ptmeps.OrderBy (a => fpcenter.DistTo (a))];

                    //  Take the closest such point that is outside all the fences and
                    //  return a new coord system for the cups translated to that position.
                    foreach (var pt in ptmeps.Where (OutsideFences))
                    {
                        var cs2 = cs + Geo.V3 (pt.X - fpcenter.X, pt.Y - fpcenter.Y, 0);
                        if (dump)
                            DumpGripXfm (plane, gripper, rangle, flip, new Vector2 (pt.X - fpcenter.X, pt.Y - fpcenter.Y),
                                         bd, fences);
                        return Matrix3.To (ref cs2);
                    }
                }

                // Fences belong to a single angle, so they are cleared before trying the next one.
                fences.Clear();
            }
        }

        //  If we failed everything, then pick the first angle and just return that xfm if force = true.
        if (force)
        {
            // The fallback ignores fences and reach and returns the first-choice angle with no
            // shift.
            var cs0 = GripCS (flip, angles[0].D2R());
            return Matrix3.To (ref cs0);
        }
        return null;
    }


    //  Get the footprint of the suction cups based on the given angle and flip.  Cache.
    private ImmutableArray<Pline> GetCupsFootprint (BCupGrip gripper, Double gripAngle, Boolean whiteSide)
    {
        var key = $"{gripper.Name}:{gripAngle.R2D().Round(1)}:{(whiteSide ? 1 : 0)}";
        return mCups.GetCached (key, () =>
        {
            var cs = CoordSystem.World * Matrix3.Rotation (EAxis.ZAxis, gripAngle);
            if (whiteSide)
                cs *= Matrix3.Rotation (EAxis.XAxis, Math.PI);
            var xfm = Matrix3.To (ref cs);
            var joist = new List<Pline>();
            for (int i = 0; i < gripper.CupPos.Length; i++)
            {
                var p0 = gripper.CupPos[i].Move (-gripper.Midpoint.X, -gripper.Midpoint.Y);
                var p1 = (Point2) (p0 * xfm);
                // The skirt outline of each cup, taken at the GetSkirtP(2) setting, is placed at
                // the cup's rotated offset from the gripper midpoint.
                joist.Add (gripper.Cup.GetSkirtP(2).Move (p1.X, p1.Y));
            }
            return joist.ToIArray();
        });
    }


    //  Get the no-fit polygons from a plane to a gripper, in local plane coordinates... cache
    private ImmutableArray<Pline> GetNFP (E3Plane gripPlane, BCupGrip gripper, Double gripAngle, Boolean whiteSide)
    {
        var key = $"{gripPlane.UID}:{gripper.Name}:{gripAngle.R2D().Round(1)}:{(whiteSide ? 1 : 0)}";
        return mNFP.GetCached (key, () =>
        {
            var cups = GetCupsFootprint (gripper, gripAngle, whiteSide);
            var nfp = NFPComputer.Compute (gripPlane.ConvexParts, cups).ToList();
            if (nfp.Count > 0)
                nfp.Remove (nfp.MaxBy (a => a.Bound.Area));
            return nfp.Select (a => a.Freeze()).ToIArray();
        });
    }


    //  Get and cache the plane shape.
    private Pline[] GetPlaneShape (E3Plane plane) =>
        _shapes.GetCached (plane, () =>
        {
            var planeXfm = plane.Xfm * Matrix3.From (plane.HandleCS);
            return plane.TrueShape.Select (a => a.DiscretizeP (1) * planeXfm).ToArray();
        });


    //  When the gripper changes, throw away all the cached cups footprints.
    public void GripperChanged()
    {
        //  Group the ops into chunks: flipped/unflipped and plane for each
        static Boolean Compare (BendOp f, BendOp g) =>
            f.NeedsFlipGrip == g.NeedsFlipGrip && f.GripperPlane == g.GripperPlane;

        mNFP.Clear();
        mCups.Clear();

        //  Assign new gripper xfms
        var gripper = mCell.Gripper as BCupGrip;
        // Unlike TryAssignGripperXfms, this does not check the subgrip setting or manual
        // positions, and it forces an assignment.
        if (gripper == null || gripper.Magnetic || gripper is BGripperS)
            return;

        //  Unset gripconfig so we compute the cup angle right
        mCell.Pickup.GripConfig = null;

        //  Go thru the chunks and compute the xfm for each one.
        foreach (var rg in mTech.Ops.Split(Compare).ToList())
            AssignGripperXfms (rg, gripper, true);

        //  Recompute the regrip 
        mCell.Computer.AddRegrips (mTech.Ops, false, false);
        // Regrips depend on the new hold transforms, so they are rebuilt only after every chunk
        // has been assigned.
        new BCellRefiner (mCell).DoRefineRegrips (false);
    }


    //  Compute a gripper xfm for the ops in the list and assign it, splitting
    //  the list if they don't all fit with one xfm.
    private Boolean AssignGripperXfms (IReadOnlyList<BendOp> ops, BCupGrip gripper, Boolean force,
                                       Boolean subdivide = true)
    {
        var xfm = ComputeGripXfm (ops, gripper, false);
        if (xfm == null)
        {
            //  Can't even fit the smallest op in, error out.
            if (!subdivide)
                return false;

            //  If there is more than one op, try to split the list of ops
            //  and recursively see if we can fit all of them.
            if (ops.Count > 1)
            {
                //  Go in sublists progressively smaller.
                for (var i = ops.Count - 1; i >= 1; i--)
                    if (AssignGripperXfms (ops.Take (i).ToList(), gripper, force, false) &&
                        AssignGripperXfms (ops.Skip (i).ToList(), gripper, force))
                            return true;
                if (!force)
                    return false;
            }

            //  Can't split anymore, then try to force the gripper xfm as best as possible,
            //  ignoring overtravels.
            if (force)
                xfm = ComputeGripXfm (ops, gripper, false, true);
            else
                return false;
        }

        //  It worked, assign the xfm to all the ops in the list.
        ops.ForEach (a => a.SetGripperHoldXfm (xfm!, ops[0].GripperPlane));
        return true;
    }


    //  Dump current gripper experiment
    private void DumpGripXfm (E3Plane plane, BCupGrip gripper, Double gripAngle, Boolean flipped,
                              Vector2 gripShift, List<(Point2, Point2, Int32, Boolean)> bends,
                              List<(Point2, Point2)> fences)
    {
        var b = new DwgBuilder();
        var planeXfm = plane.Xfm * Matrix3.From (plane.HandleCS);
        var shape = plane.TrueShape.Select (a => a.DiscretizeP (1) * planeXfm).ToList();
        b.Add (shape, Color32.Gray(128));
        var cups = GetCupsFootprint (gripper, gripAngle, flipped);
        b.Add (cups.Select (a => a.Clone().Move (gripShift)), Color32.Orange);

        var cs = CoordSystem.World * Matrix3.Rotation (EAxis.ZAxis, gripAngle);
        if (flipped)
            cs *= Matrix3.Rotation (EAxis.XAxis, Math.PI);
        cs += (Vector3) gripShift;
        var xfm = Matrix3.To (ref cs);
        var cuo = new Point2 (-gripper.Midpoint.X, -gripper.Midpoint.Y);
        var cu0 = (Point2) (cuo * xfm);
        var fpcenter = (Point2) (Point3.Zero * xfm);
        b.AddCircle (cu0, 60, Color32.DarkYellow);
        b.AddCross (cu0, 20, Color32.DarkYellow, Math.PI/4);
        b.AddCircle (fpcenter, 6, Color32.Red);
        b.AddCross (fpcenter, 6, Color32.Red, Math.PI/4);

        var nfp = GetNFP (plane, gripper, gripAngle, flipped);
        foreach (var p in nfp)
            b.Add (p.Clone().Open());

        foreach (var (v0, v1, bendNo, reg) in bends)
        {
            var angle = v0.AngleTo (v1) - Math.PI / 2;
            b.Add (Pline.MakeLine (v0, v1), Color32.Blue, ELType.ByLayer);
            var mid = v0.Midpoint (v1);
            var ml = mid.RadialMove (-30, angle);
            b.Add (Pline.MakeLine (mid, ml), Color32.Blue);
            b.AddText (ml, $"{bendNo}", 10, Color32.Blue, ETextAlign.CenterMiddle, 0);
        }
        foreach (var (v0, v1) in fences)
        {
            var angle = v0.AngleTo (v1) - Math.PI / 2;
            b.Add (Pline.MakeLine (v0, v1), Color32.DarkGreen, ELType.Dashed2);
            var mid = v0.Midpoint (v1);
            var ml = mid.RadialMove (-20, angle);
            b.Add (Pline.MakeLine (mid, ml), Color32.DarkGreen);
        }
        b.Edit();
    }
}
