using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux;

public class FPartResize {
    public enum EStatus {
        OK              = 0,
        NoFoldTech      = 1,    // Part has no fold technology (md.FoldTech == null)
        NotRectangular  = 2,    // One or more bend lines is not orthogonal, or they don't all touch the bounding rect.
        RebuildFailed   = 3,    // Unfold-to-3D or refold failed
        FoldTechFailed  = 4,    // FoldOp.DoTechStuff failed
        CantChangeThickness = 5,// Couldn't update thickness
        CantLoadPart    = 6,    // LoadPart failed
        OtherError      = 7,    // Unknown exception
        NoLicense,              // Flux license level didn't support fold code generation
    }

    // SWAT support: TouchFlux opens ini file and pasts its path on command line.
    public static bool Process(IniFile ini) {
        bool Error(EStatus stat) {
            ini.Set("Status", $"{(int) stat}, {stat.XL()}");
            return false;
        }

        if(!Permit.Fold)
            return Error(EStatus.NoLicense);

        try {
            // Status is written as OK up front, and every later failure overwrites it with the
            // code and its text.
            ini.Set("Status", "0, OK");
            var p0 = FX.TryLoadPart(ini.GetS("Input"));         if (p0 == null)    return Error(EStatus.CantLoadPart);
            double lenDelta = ini.GetD("LengthDelta");
            double widDelta = ini.GetD("WidthDelta");           // This is the new Y amount (not a derived difference, which was the old design)
            double matlThk = ini.GetD("Thickness", p0.Thickness);
            string name = ini.GetS("Name", p0.Info.Name);
            bool forceFZ38 = ini.GetB("ForceFZ38");
            // This setting is changed on the loaded part's machine before the resize, so the
            // copied fold technology picks it up.
            if (forceFZ38) p0.FoldTech.FMachine.Settings.ZBWConfig.AlwaysTryRecenter = true;

            BA.Testing = ini.GetB("IsTesting");
            LuxPanel.Create(true);
            var resizer = new FPartResize(p0, lenDelta, widDelta, matlThk);
            EStatus stat = resizer.Process(out var p1);         if (stat != EStatus.OK) return Error(stat);

            p1.Info.Name = name;

            string? dir = ini.GetS("OutputFolder");
            // With no output folder given, the folder holding the ini file is used.
            if (dir.IsBlank()) dir = Path.GetDirectoryName(ini.Filename);
            Directory.CreateDirectory(dir);

            p1.SaveFX(dir + "/" + name + ".fx");

            var foldTech1 = p1.FoldTech;
            int errcount = foldTech1.ErrorCount, warncount = foldTech1.WarningCount;

            // The contract is that everything is saved to the folder, whether there were code gen errors or not.
            ProgOutput.GenFoldCode(p1, dir, null);

            // The counts are read before code generation, so they reflect the fold technology as
            // resized rather than as code generation left it.
            ini.Set("ErrorCount", errcount);
            ini.Set("WarningCount", warncount);

            return true;
        } catch {
            return Error(EStatus.OtherError);
        }
    }

    private readonly Part mPart;
    private readonly Drawing2 mDwg;
    private readonly double mThick;
    private double mDX, mDY;

    public FPartResize(Part part, double xDelta, double yDelta, double thickness) {
        mPart = part;
        mDX = xDelta;
        mDY = yDelta;
        mThick = thickness;
        // The part is unfolded in the constructor, so its drawing is already flat by the time it
        // is captured.
        mPart.DoUnfold(EDoFlags.Default);
        mDwg = mPart.Dwg;
    }

    public EStatus Process(out Part? output) {
        output = null;

        try {
            if (mPart.FoldTech == null) return EStatus.NoFoldTech;

            EStatus stat;
            stat = DetectBaseCenter(out Bound2 b, out string dirs);     if (stat != EStatus.OK) return stat;

            // 2020.312 -- When the part is very long and narrow (stock 2345x60 and dx=600 dy=0), it seems to work best when
            // the longer side gets stretched in X.   Rotate the options and rotate the dwg as found results, until I get
            // around to putting some smarts into the >= 1 case.
            if (b.YMax - b.YMin > b.XMax - b.XMin + 0.001) {
                BA.Swap(ref mDX, ref mDY);
            }

            // Drawing assumes pl center is 0,0
            Point2 delta = (Point2) b.Center;
            // Centering on the bend rectangle puts x=0 in its middle, so the band stretch splits
            // the part between the bend lines and not through a flange.
            Drawing2 dwg0 = MakeTransformedDwg(mDwg, Matrix2.Translation(-delta.X, -delta.Y));

            stat = StretchDwgInX(dwg0, mDX, out Drawing2 dwg1);         if(stat != EStatus.OK) return stat;

            // Stretching the rotated drawing in X stretches the original along Y, so one routine
            // serves both axes.
            Drawing2 dwg2 = MakeTransformedDwg(dwg1, Matrix2.Rotation(Math.PI/2));     // rotate 90 deg ccw

            stat = StretchDwgInX(dwg2, mDY, out Drawing2 dwg3);     if(stat != EStatus.OK) return stat;

            Drawing2 dwg4 = MakeTransformedDwg(dwg3, Matrix2.Rotation(-Math.PI/2));     // rotate back, -90 deg

            // The touching counter bend examples both need a split in the outer pline just to build, and then for the solver to work.
            // As usual, something that was a large reference 'set everything down and stare' amount of work turned out to be a 
            // simple easy fix. The example passes after this.            
            EnsureBendLinesTouchOuter(dwg4);

            // Set Name, KFactor, AllowBend
            dwg4.UpdateBendAnnotations();
            
            var dwg0bls = mDwg.Bendlines.ToList();
            var dwg4bls = dwg4.Bendlines.ToList();

            // On sequencing scenarios
            //   1. If the source had unsequenced bends, no point in trying to transfer sequence numbers. The typical ZB38->ZB56 case.
            //   2. The typical FA38->FZ38 case is that both sides sequenced bends, and the gatherer will do the right thing.
            //   3. Transfer sequencing when scale isn't changing so much that it chooses a different matching algorithm. 

            //  I went back and forth on taking sequence numbers or having a new solution after round trips.
            //  It got to the point where forcing preservation still minimized bend counts in all host scenarios deployed so far. (2020.339)
            {
                var bls0 = dwg0bls;
                var bls1 = dwg4bls;
                // Sequence numbers are copied by list position, which assumes the bend lines keep
                // the same order through the transforms. With differing counts nothing is copied
                // and the existing sequencing state stays as it is.
                if (mDwg.AreBendsSequenced && bls0.Count == bls1.Count) {
                    for (int i0 = 0; i0 < bls0.Count; i0++) 
                    {
                        bls1[i0].SeqNo = bls0[i0].SeqNo;
                    }
                    dwg4.AreBendsSequenced = true;
                }
            }

            output = new Part() { Dwg = dwg4 };

            // Name carries over probably 100% of time, mat name about 90%, thickness typically changing
            output.Info.Name = mPart.Info.Name;
            output.Info.MatlName = mPart.Info.MatlName;
            output.Info.Thickness = mThick;

            //  The part already has bend lines and but wasn't opened in 3D
            var ostat = output.DoFoldTo3D(EDoFlags.Default, null); 
            if (ostat != default) return EStatus.RebuildFailed;

            // The thickness isn't 3D, just the plines being inset appropriate by it.
            // But the flange lengths are 3D
            stat = ChangeThickness(output.Model!, mPart.Thickness, mThick);     if (stat != EStatus.OK) return stat;

            var fmach = mPart.FoldTech.FMachine;

            // This sets up the fold tech to match what the real product code does. 2020.236 simplifications.
            var ostat1 = output.DoSwitchToFolding(EDoFlags.Default, fmach);
            if (ostat1 != default) return EStatus.FoldTechFailed;

            AssignGripper(output.FoldTech!);

            return EStatus.OK;
        } catch (Exception) {
            return EStatus.OtherError;
        }
    }

    // Force step generation to see the gripper type on the child part section matching
    // that of the parent part section at the same index position (when possible).
    private void AssignGripper(FoldTech outTech) {

        void Reset() {
            outTech.Ops.ForEach(b => b.Dirty(EFStatus.StepList));
            // Two stations are flagged whenever unskipped sections use more than one gripper kind.
            outTech.HasTwoStations = outTech.UnskippedSections
                .Select(h => h.GripperKind)
                .Distinct()
                .Count() > 1;
            outTech.PFire(EProp.StepList);
        }

        var t0 = mPart.FoldTech;
        var t0sects = t0.Sections.ToArray();
        var t1sects = outTech.Sections.ToArray();

        // Sections are matched only by index, so gripper settings are copied only when both parts
        // have the same section count.
        if (t0sects.Length != t1sects.Length)    return;

        for (int i0 = 0; i0 < t0sects.Length; ++i0) {
            var k0 = t0sects[i0].GripperKind;
            // The gripper kind is copied only when the target machine has that kind. The grip type
            // falls back to the gripper's suggestion when it is unsupported.
            bool supported = outTech.FMachine.Grippers.Any(a => a.Kind == k0);
            if (supported) {
                t1sects[i0].GripperKind = k0;
                t1sects[i0].ResetGripPosition();
            }

            var desire = t0sects[i0].GripType;
            if (!t1sects[i0].Gripper.Supports(desire)) {
                desire = t1sects[i0].Gripper.SuggestedGripType;
            }
            t1sects[i0].GripType = desire;
            t1sects[i0].ResetGripPosition();

            // Step lists are re-dirtied after every section, so later sections see the updated
            // state.
            Reset();
        }
    }

    private char ClassifyBendLine(E2Bendline bend, Point2 cen) {
        var p0 = bend.Pts[0];
        var p1 = bend.Pts.Final();
        // Only the first and last points are compared, so intermediate points do not affect the
        // class. A vertical line exactly on the center column goes to 'W'.
        if (p0.X.EQ(p1.X)) {
            if (p0.X > cen.X) return 'E';
            return 'W';
        } else if (p0.Y.EQ(p1.Y)) {
            if (p0.Y > cen.Y) return 'N';
            return 'S';
        }
        return '?';
    }

    private EStatus ChangeThickness(Model3 model, double t0, double t1) {
        // With the thickness unchanged, the K-factors are left as they were.
        if (t0.EQ(t1)) return EStatus.OK;

        double kFactor = mPart.FoldTech.Material.GetFoldKFactor(t1);

        foreach (E3Flex flex in model.Entities.OfType<E3Flex>()) {
            // Only non-down bends whose inside radius equals the old thickness follow the new
            // thickness. Other radii are kept, but every flex gets the new K-factor.
            if (!flex.Spine.IsDownBend && flex.Radius.EQ(t0)) flex.Radius = t1;       
            flex.KFactor = kFactor;            
        }
        if (!model.UpdateThickness(t0, t1, true)) return EStatus.CantChangeThickness;

        return EStatus.OK;
    }

    /// <summary>
    /// Finds the "question mark" or "left parenthesis" shaped bend pline which establishes the outside edges of the 
    /// upper square, and "returns" in the two dimensions. (Each pline establishes two lines by its bend line.)
    /// This simplest versions of parts is when all four future resulting lines overlay bend lines. (If it didn't, it would 
    /// be a bad potential result, or there are things to fix.)
    /// This algorithm uses bend lines to define the u rectangle, shrinking the drawing bound to the innermost bend line
    /// on each side. Any bend line that is neither horizontal nor vertical makes the part not rectangular.
    /// </summary>
    private EStatus DetectBaseCenter(out Bound2 b, out string dirs) {
        b = mDwg.Bound;

        var orig = (Point2) b.Center;

        dirs = "";

        // Each side's edge is pulled in to the innermost bend line classified on that side. A
        // bound of X 0..500 with east bends at 480 and 450 ends with XMax=450.
        foreach (var bend in mDwg.Bendlines) {

            var p = (Point2f) bend.Pts[0];
            char ch = ClassifyBendLine(bend, orig);

            // The directions are collected once each, in the order they are first met.
            if (!dirs.Contains(ch)) dirs += ch;

            switch (ch) {
            case 'E':
                if (p.X < b.XMax) b.XMax = p.X;
                break;
            case 'W':
                if (p.X > b.XMin) b.XMin = p.X;
                break;
            case 'N':
                if (p.Y < b.YMax) b.YMax = p.Y;
                break;
            case 'S':
                if (p.Y > b.YMin) b.YMin = p.Y;
                break;
            default:
                // A single diagonal bend line fails the whole part, even if all other bend lines
                // are orthogonal.
                return EStatus.NotRectangular;
            }
        }

        return EStatus.OK;
    }

    //  o--c--o
    //     |       -->    o--c--o
    //  o--c--o
    //
    // Make the inner bend lines 'pierce' the outer, so they will be collision tested, and save
    // the solver from having to distinguish 'on the outside' from 'off the outside'
    private void EnsureBendLinesTouchOuter(Drawing2 dwg) {
        var e2pline = dwg.E2Plines.First(a => a.Pline.IsOuter);
        var outer = e2pline.Pline;
        bool changed = false;

        var pts = dwg.Bendlines.SelectMany<E2Bendline, Point2>(a => new[] { a.Pts[0], a.Pts.Final() });

        foreach (var endpt in pts) {
            // Endpoints already within 0.01 of the outer pline need no change.
            if (outer.DistTo(endpt) < 0.01) continue;
            int i = outer.GetClosestSeg(endpt);
            var seg = outer[i];
            double lie = i + seg.GetLie(seg.GetClosestPoint(endpt));
            // The outer pline is cut 0.1 either side of the closest point, and the endpoint is
            // added as a new vertex. This makes a narrow spike that reaches the bend endpoint.
            double lie0 = outer.AdjustLie(lie, -0.1);
            double lie1 = outer.AdjustLie(lie, 0.1);
            var pl = outer.Slice(lie1, lie0, true, false, false);
            pl.Add(endpt);                              // Touches the outer somewhere
            pl.Close();
            // Later endpoints are measured against the already-modified outer pline.
            outer = pl;
            changed = true;
        }

        if (changed) {
            dwg.Entities.Remove(e2pline);
            dwg.Entities.Add(new E2Pline(outer));
        }
    }

    private Drawing2 MakeTransformedDwg(Drawing2 dwg0, Matrix2 xfm) {
        var dwg1 = new Drawing2();
        // Only plines and bend lines are carried over. Any other entity kind is dropped from the
        // new drawing.
        foreach (var ent0 in dwg0.Entities) {
            if (ent0 is E2Pline plinent) {
                var pl0 = plinent.Pline;
                var pl1 = pl0.Clone().Xform(xfm);
                dwg1.Entities.Add(new E2Pline(pl1));
            }
            if (ent0 is E2Bendline bendent) {
                dwg1.Entities.Add(bendent.WithPts(bendent.Pts.Select(a => a * xfm)));
            }
        }
        return dwg1;
    }

    // Positive dx makes the part bigger (the usual case)
    // Negative dx goes towards the origin
    private EStatus StretchDwgInX(Drawing2 dwg0, double dx, out Drawing2 dwg1) {
        // A stretch under 0.01 in magnitude counts as zero and hands back the input drawing itself
        // rather than a copy.
        if (DoubleExtensions.IsZero(dx, 0.01)) {
            dwg1 = dwg0;
            return EStatus.OK;
        }

        // Each side moves by half the delta about x=0, so the total change equals dx. For dx=600
        // the left side moves -300 and the right side +300, and the part grows 600 wide.
        double xof = dx / 2;
        dwg1 = new Drawing2();

        // When shrinking, the band between lo and hi collapses onto x=0
        double lo = 0, hi = 0;
        // When shrinking with dx=-100, lo=-50 and hi=50. Anything inside that band snaps to x=0,
        // the left side moves +50 and the right side -50, so the part loses 100.
        if (dx < 0) {
            lo = dx / 2;
            hi = -dx / 2;
        }

        // Points at or left of lo move with the left side, and everything else moves with the
        // right side. When growing, lo is 0, so a point exactly on x=0 goes left.
        Point2 ShiftPt(Point2 p) {
            if (dx < 0 && DoubleExtensions.Between(p.X, lo, hi)) return p.WithX(0);
            if (p.X <= lo) return p.MoveX(-xof);
            return p.MoveX(xof);
        }

        foreach (var e2p in dwg0.E2Plines) {
            var pl0 = e2p.Pline.Clone();
            var bound = pl0.Bound;

            // A pline wholly on one side of the band moves rigidly and keeps its shape.
            if (bound.XMax <= lo) {
                pl0.Move(-xof, 0);
            } else if (bound.XMin >= hi) {
                pl0.Move(xof, 0);
            } else {
                // Shaped inner cutouts keep their shape, they are not stretched
                bool rigid = pl0.IsCircle;
                if (!pl0.IsOuter && pl0.ShapeDesc.Id is ShapeId.Circle or ShapeId.Obround or ShapeId.Slot or ShapeId.Rectangle or ShapeId.RoundedRectangle)
                    rigid = true;

                // When shrinking, inner plines that straddle the band are dropped, because
                // collapsing them onto x=0 would flatten them.
                if (dx < 0 && !pl0.IsOuter) continue;

                if (!rigid) {
                    var pl1 = new Pline() { IsOuter = pl0.IsOuter };

                    foreach (var seg0 in pl0.Segs) {
                        Bound2 segbnd = seg0.Bound;

                        if (segbnd.XMax <= lo) {
                            pl1.Add(seg0.Translated(-xof, 0));
                        } 
                        else if (segbnd.XMin >= hi) {
                            pl1.Add(seg0.Translated(xof, 0));
                        } 
                        else  {
                            var p0 = ShiftPt(seg0.A);
                            var p1 = ShiftPt(seg0.B);
                            // A segment whose ends both snap to x=0 becomes zero-length, so it is
                            // left out.
                            if (!p0.EQ(p1)) pl1.Add(new Segment(p0, p1));
                        }
                    }

                    // Collapsing can leave back-to-back or zero-width pieces, so closed plines are
                    // cleaned and their slits removed.
                    if (pl0.IsClosed) pl1.Close().Cleanup(true, 0).RemoveSlits(1e-6);
                    pl0 = pl1;
                }
            }

            dwg1.Entities.Add(new E2Pline(pl0));
        }

        // Now fix up the bend lines
        foreach (var bend in dwg0.Entities.OfType<E2Bendline>()) {
            var pts = bend.Pts.ToArray();
            var bound = new Bound2(pts);

            for (int i0 = 0;i0 < pts.Length;++i0) {
                var p0 = pts[i0];

                // Bend points use x=0 itself as the split, with no band, so a bend endpoint inside
                // the collapsed band is moved by half the delta like any other point.
                if (p0.X <= 0) {
                    pts[i0] = p0.MoveX(-xof);
                } else {
                    pts[i0] = p0.MoveX(xof);
                }
            }

            // A bend line crossing x=0 must be horizontal, otherwise stretching would bend it.
            if (bound.XMin < 0 && bound.XMax > 0) {
                for (int i0 = 1; i0 < pts.Length; ++i0) {
                    if (!pts[i0].Y.EQ(pts[0].Y, 1e-3))
                        return EStatus.NotRectangular;
                }
            }

            dwg1.Entities.Add(bend.WithPts(pts));
        }

        return EStatus.OK;
    }
}
