/*
 * Measures the finished part and names its sections. Process takes the final pose, builds the base
 * region with ExtendedBase, and widens or narrows a grip-plane rectangle according to flexes whose
 * ends sit at base level. From that rectangle it stores the decal center, part size, part bound
 * and base bound on the tech. SetSideNames then labels every unskipped section with an L or C
 * name, reading the PartSize just stored, and rotary parts are renamed again from their section
 * angles.
 */
using Flux.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using static Flux.Sheaf;

namespace Flux
{
    internal class SideNamer
    {
        FoldTech mTech;
        public SideNamer(FoldTech tech) { mTech = tech; }
        public void Process()
        {
            bool rotary = mTech.Rotary;
            // This margin of two thicknesses is used in the non-rotary branch to push edges
            // outward past nearby flex ends.
            float offset = (float)(2 * mTech.Thickness);
            FoldOp finalOp = mTech.LastValidOp;
            PoseSheet finalPose = finalOp.OnePoseSheet;
            PoseSheet flatPose = mTech.FlatPose;
            E3Thick[] baseEnt = ExtendedBase;
            // ExtendedBase adds the final op's grip plane first, so element 0 is that plane.
            E3Plane baseplane = (E3Plane)baseEnt[0]; // secplane -> plane
            // When the final op grips something other than the model baseplane, every flex is
            // measured in the final pose instead of in its own last section's pose.
            bool finalLast = finalOp.Section.GripPlane != mTech.Model.Baseplane;
            Bound2 rawbound = new(baseEnt.OfType<E3Plane>().Select(a => (Bound2)finalPose[a].Bound));
            // Sentinels of ±999999 mean a side has not been narrowed; the rotary merge after the
            // loop tests them against ±999990.
            Bound2 bound = new(-999999, -999999, 999999, 999999);
            Bound2 chkbound = new(-999999, -999999, 999999, 999999);
            double baseplaneztrue = mTech.Thickness / 2; // We know we have a shelf, so the center of the thickness is the center.
            var exHoriz = new List<E3Flex>();
            var exVert = new List<E3Flex>();
            foreach (var flex in mTech.Ents.OfType<E3Flex>())
            {
                if (baseEnt.Contains(flex)) continue;

                var op = mTech.Ops.FirstOrDefault(a => a.Flexes.Contains(flex)); // we expect it to be first, but this is safer.
                if (op == null) continue; // what kind of crazy ent are we looking at?
                var dir = op.Section.CardinalDir;
                if (dir == -1) continue; // neither ex horizontal nor vertical.
                // Last throws if no unskipped section shares the op's direction.
                var lastSec = mTech.UnskippedSections.Last(a => a.CardinalDir == op.Section.CardinalDir);
                var pose = finalLast ? finalPose : lastSec.Ops.Last().OnePoseSheet;
                if (pose[flex].FlexLie.IsZero()) continue;

                var lies = pose.Lies;
                var chkpose = finalLast ? finalPose : finalPose.WithLies(lies);
                var tmpBasePlaneZ = mTech.Thickness / 2; // We know we have a shelf, so the center of the thickness is the center.
                var basez = pose[finalLast ? lastSec.GripPlane : mTech.Model.Baseplane].Bound.Midpoint.Z;
                // The measured base Z is used only when it differs from t/2 by more than 0.001,
                // and the value carries over to later flexes; with t = 2, a midpoint of 1.0005
                // leaves it unchanged, while 5 replaces it.
                if (Math.Abs(basez - tmpBasePlaneZ) > 0.001)
                    baseplaneztrue = basez;

                var fxfm = flex.Socket * chkpose[flex].XfmToMC; // defaults to end of flex closest to dir
                var fxfm2 = fxfm;
                var norm = (Vector2)fxfm.VecY;
                // choose an end to measure to.
                var tailxfm = flex.GetTailCS(1) * chkpose[flex].XfmToMC;
                // Measure from whichever end is closer in Z to the base. The tail's Y axis points
                // the other way, so its normal is negated to keep it pointing outward.
                if (Math.Abs(tailxfm.Org.Z - baseplaneztrue) < Math.Abs(fxfm.Org.Z - baseplaneztrue))
                {
                    fxfm2 = tailxfm;
                    norm = -(Vector2)fxfm2.VecY;
                }

                // beyond selected plane +/- t/2, cannot be an exhoriz/vert.
                if (fxfm2.Org.Z < baseplaneztrue - mTech.Thickness / 2 || fxfm2.Org.Z > baseplaneztrue + mTech.Thickness / 2)
                    continue;

                var p0 = (Point2)fxfm2.Org;

                if (rotary)
                {
                    // In rotary mode only nearly axis-aligned flexes narrow the bound: chkbound
                    // stops at the flex's bounding edge, and bound reaches declot further in. With
                    // radius 1, thickness 2 and a 90° spine, declot = 3 × tan(45°) = 3.
                    if (norm.X < -.9999 || norm.X > .9999 || norm.Y < -.9999 || norm.Y > .9999)
                    {
                        var fb = chkpose[flex].Bound;
                        var maxangle = Math.Min(flex.Spine.Angle, Math.PI / 2);
                        float declot = (float)((flex.Radius + flex.Thickness) * Math.Tan(maxangle / 2));
                        if (norm.X < -.9)
                        {
                            chkbound.XMin = Math.Max(chkbound.XMin, fb.XMax); // only encroach up to beginning of tangent
                            bound.XMin = Math.Max(bound.XMin, fb.XMax - declot); // encroach up to the beginning of the tangent as well, but check the decal.
                        }
                        else if (norm.X > .9)
                        {
                            chkbound.XMax = Math.Min(chkbound.XMax, fb.XMin);
                            bound.XMax = Math.Min(bound.XMax, fb.XMin + declot);
                        }
                        else if (norm.Y < -.9)
                        {
                            chkbound.YMin = Math.Max(chkbound.YMin, fb.YMax);
                            bound.YMin = Math.Max(bound.YMin, fb.YMax - declot);
                        }
                        else if (norm.Y > .9)
                        {
                            chkbound.YMax = Math.Min(chkbound.YMax, fb.YMin);
                            bound.YMax = Math.Min(bound.YMax, fb.YMin + declot);
                        }
                    }
                }
                // check to see if the decols 'shrink' the part.
                else if (norm.X < -.9 && p0.X < rawbound.XMin + offset) rawbound.XMin = (float)(p0.X - offset);
                else if (norm.X > .9 && p0.X > rawbound.XMax - offset) rawbound.XMax = (float)(p0.X + offset);
                else if (norm.Y < -.9 && p0.Y < rawbound.YMin + offset) rawbound.YMin = (float)(p0.Y - offset);
                else if (norm.Y > .9 && p0.Y > rawbound.YMax - offset) rawbound.YMax = (float)(p0.Y + offset);

                // A flex is classed only when its normal is within about 0.8° of an axis.
                if (norm.X < -.9999 || norm.X > .9999) exVert.Add(flex);
                if (norm.Y < -.9999 || norm.Y > .9999) exHoriz.Add(flex);
            }

            var chkbound2 = rawbound;
            if (rotary)
            {
                // Sides still at a sentinel keep the raw extent, and on those sides chkbound2
                // falls back to the already updated rawbound.
                rawbound.XMin = bound.XMin < -999990 ? rawbound.XMin : bound.XMin;
                rawbound.YMin = bound.YMin < -999990 ? rawbound.YMin : bound.YMin;
                rawbound.XMax = bound.XMax > 999990 ? rawbound.XMax : bound.XMax;
                rawbound.YMax = bound.YMax > 999990 ? rawbound.YMax : bound.YMax;
                chkbound2.XMin = chkbound.XMin < -999990 ? rawbound.XMin : chkbound.XMin;
                chkbound2.YMin = chkbound.YMin < -999990 ? rawbound.YMin : chkbound.YMin;
                chkbound2.XMax = chkbound.XMax > 999990 ? rawbound.XMax : chkbound.XMax;
                chkbound2.YMax = chkbound.YMax > 999990 ? rawbound.YMax : chkbound.YMax;
            }

            var gripPlane = finalOp.Section.GripPlane;
            // The decal center is the midpoint of the check bound, mapped out of the final
            // grip-plane frame.
            mTech.CenterDecal = (Point3)(Point2)chkbound2.Midpoint * finalPose[gripPlane].XfmToMC.GetInverse();

            var size = new Size2(rawbound.XMax - rawbound.XMin, rawbound.YMax - rawbound.YMin);
            var horizlist = mTech.UnskippedSections.Where(a => (a.CardinalDir).IsOdd()).SelectMany(a => a.Ops).SelectMany(a => a.Flexes).ToList();
            var vertlist = mTech.UnskippedSections.Where(a => !(a.CardinalDir).IsOdd()).SelectMany(a => a.Ops).SelectMany(a => a.Flexes).ToList();
            // vnum pairs odd-direction flexes with Y-aligned normals and even-direction flexes
            // with X-aligned ones, and hnum counts the opposite pairing. When the opposite pairing
            // wins, width and height are swapped; for example, vnum 1 and hnum 3 give a swapped
            // size.
            int vnum = horizlist.Intersect(exHoriz).Count() + vertlist.Intersect(exVert).Count();
            int hnum = vertlist.Intersect(exHoriz).Count() + horizlist.Intersect(exVert).Count();

            if (hnum > vnum) size = new Size2(size.Y, size.X);
            mTech.PartSize = size;

            // This call must follow the PartSize assignment, because SetSideNames reads it.
            SetSideNames();

            Point3[] pts;
            // The rectangle is closed by repeating its first corner, mapped from the final
            // grip-plane frame into the flat pose, and then reduced to 2D by dropping Z.
            pts = Geo.P3(
                rawbound.XMin, rawbound.YMin, 0,
                rawbound.XMax, rawbound.YMin, 0,
                rawbound.XMax, rawbound.YMax, 0,
                rawbound.XMin, rawbound.YMax, 0,
                rawbound.XMin, rawbound.YMin, 0);
            for (int i = 0; i < 5; i++) pts[i] *= finalPose[gripPlane].XfmToMC.GetInverse();
            for (int i = 0; i < 5; i++) pts[i] *= flatPose[gripPlane].XfmToMC;
            var list = pts.Select(a => (Point2)a).ToList();
            mTech.PartBound = new Pline(list);

            // The check bound gets the same mapping; on rotary parts it stops at the flex edges
            // instead of the decal-adjusted ones.
            pts = Geo.P3(
                chkbound2.XMin, chkbound2.YMin, 0,
                chkbound2.XMax, chkbound2.YMin, 0,
                chkbound2.XMax, chkbound2.YMax, 0,
                chkbound2.XMin, chkbound2.YMax, 0,
                chkbound2.XMin, chkbound2.YMin, 0);
            for (int i = 0; i < 5; i++) pts[i] *= finalPose[gripPlane].XfmToMC.GetInverse();
            for (int i = 0; i < 5; i++) pts[i] *= flatPose[gripPlane].XfmToMC;
            list = pts.Select(a => (Point2)a).ToList();
            mTech.BaseBound = new Pline(list);
        }

        // Returns entities lying in the given plane or Flexes whose final angle is 0.
        E3Thick[] ExtendedBase
        {
            // Depth-first walk from the grip plane across Windward and Leeward neighbors. A flex
            // with a nonzero lie in the final pose is neither kept nor walked through, so bent
            // flexes bound the region, and the mark set stops revisits.
            get
            {
                var baseEnt = new List<E3Thick>(); // what we find to be the base.
                var finalOp = mTech.LastValidOp;
                var baseplane = (E3Plane)finalOp.Section.GripPlane;
                var mark = new HashSet<E3Thick> { baseplane };
                var stack = new Stack<E3Thick>();
                stack.Push(baseplane);
                var pose = finalOp.OnePoseSheet;
                while (stack.Count > 0)
                {
                    var e = stack.Pop();
                    if (e is E3Flex && !pose[e].FlexLie.IsZero()) continue;
                    baseEnt.Add(e);
                    foreach (var n in e.Windward.Concat(e.Leeward).NonNull())
                        if (mark.Add(n))
                            stack.Push(n);
                }
                return baseEnt.ToArray();
            }
        }

        // Apply the names to the split sections.
        void SetSideNames()
        {
            // In the first pass, direction -1 gives C. Otherwise a section gets L when the
            // direction's oddness agrees with width exceeding height (less 0.01), so for a 100 by
            // 50 part odd directions become L and even ones C.
            int nextL = 1, nextC = 1;
            var siz = mTech.PartSize;
            foreach (var sec in mTech.UnskippedSections)
            {
                var card = sec.CardinalDir;
                if (card == -1) sec.Name = "C" + nextC++;
                else if (card.IsOdd() == siz.X > siz.Y - 0.01) sec.Name = "L" + nextL++;
                else sec.Name = "C" + nextC++;
            }

            if (mTech.Rotary)
            {
                var secs = mTech.UnskippedSections;
                // The sorted first-pass names are kept for the single-angle special cases at the
                // end.
                var prevnames = string.Concat(secs.Select(a => a.Name).Sorted());
                // The reference section is the existing L1, else one with zero theta, else the one
                // with the widest op.
                var most = secs.FirstOrDefault(a => a.Name == "L1");
                most ??= secs.FirstOrDefault(a => a.Centering.Theta.IsZero());
                most ??= secs.MaxBy(a => a.Ops.MaxOrDefault(op => op.XSpanMC));
                most.Name = "L1";
                foreach (var sec in secs)
                {
                    if (sec == most) continue;
                    if (sec.CardinalDir == -1) sec.Name = "S";
                    else
                        sec.Name = sec.CardinalDir.IsOdd() == most.CardinalDir.IsOdd()
                            ? "L"
                            : "C";
                }
                var rotAngle = most.Centering.Theta;
                var centr = mTech.Centering;
                if (centr.GaugingSectionIndex == -1)
                {
                    // check if we are straight up or horiz to use for the gauging angle
                    var b = centr.Outline0.Clone().Rotate(most.Centering.Theta).Bound;
                    // Without a gauging section, an outline more than 1.25 times taller than wide
                    // after rotating by the reference theta switches the reference to GaugingTheta
                    // + π; an outline 40 wide by 60 high qualifies (60 > 50).
                    if (b.Height > b.Width * 1.25)
                        rotAngle = centr.GaugingTheta + Math.PI;
                }

                foreach (var sec in secs)
                {
                    sec.Name = sec.Name.Substring(0, 1); // remove the original number
                    // This is the angle from the reference in degrees, moved into [0, 360). An
                    // angle within 0.001 of 0, 90, 180 or 270 gets a fixed name, so -90 becomes
                    // 270 and the name C2; other sections keep only their letter.
                    var ang = (Geo.NormalizeAngle(sec.Centering.Theta - rotAngle)).R2D();
                    if (ang < -.001) ang += 360;
                    var rnd = (int)(ang + .5);
                    if (ang.EQ(rnd, .001)) // special case to allow hardcoding less painful
                    {
                        switch (rnd)
                        {
                            case 0: sec.Name = "L1"; break;
                            case 180: sec.Name = "L2"; break;
                            case 90: sec.Name = "C1"; break;
                            case 270: sec.Name = "C2"; break;
                        }
                    }
                }

                // number the sections that need changing.
                nextL = 3; // 2 is a reserved number
                nextC = 3; // 2 is a reserved number
                // A name already used earlier in the list is cut to its letter, so the first
                // holder keeps it. Names that are a bare letter are then numbered from 3; for
                // example, a second L1 becomes L3.
                for (int i = 0; i < secs.Count; i++)
                {
                    var s = secs[i];
                    if (secs.Take(i).Any(a => a.Name == s.Name))
                        s.Name = s.Name.Substring(0, 1);
                    if (s.Name.Length == 1)
                        s.Name = s.Name[0] == 'L' ? "L" + nextL++ : "C" + nextC++;
                }

                // special cases where we use different wording for single angle parts.
                if (prevnames == "C1C2")
                {
                    var newnamesb = string.Concat(secs.Select(a => a.Name).Sorted());
                    // A part first named C1 and C2 that came out as L1 and L2 is renamed back to
                    // C1 and C2.
                    if (newnamesb == "L1L2") secs.ForEach(a => a.Name = 'C' + a.Name[1..]); // 2 dimm angles are C1C2 not L1L2.
                }
                if (prevnames == "C1")
                {
                    var l0 = secs[0].Name;
                    // Only the first section is checked here.
                    if (l0 == "L2" || l0 == "L1") // C1 only parts should be named C1
                        secs[0].Name = "C1";
                }
            }
        }
    }
}
