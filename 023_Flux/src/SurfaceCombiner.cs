/*
 * Merges surfaces of a model that continue each other: first pairs of cylinders with equal radius
 * on a common axis, then, after polygon surfaces are turned into planes, pairs of close parallel
 * planes whose contours stitch. Each merge yields a new surface that is appended to the working
 * list, so it can merge again, while its two sources are set to null in place. Replacements are
 * collected in mAdd and mRemove and applied to the model's entities only at the end of Process.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

internal class SurfaceCombiner
{
    /// <summary>
    /// New surfaces still to be added; a new surface that is merged again is dropped from here
    /// instead of being removed from the model.
    /// </summary>
    readonly List<E3Surface> mAdd = [];
    /// <summary>
    /// Surfaces that are in the model and are removed at the end of Process.
    /// </summary>
    readonly List<E3Surface> mRemove = [];

    public void Process(Model3 model)
    {
        List<E3Surface> surfs = [];
        surfs.AddRange(model.Entities.OfType<E3Surface>().Where(a => a.Surface is Cylinder));
        for (int i = 0; i < surfs.Count; i++)
        {
            var srfi = surfs[i];
            // Null marks a surface already used up by a merge.
            if (srfi is null)
                continue;
            Cylinder cOne = (Cylinder)srfi.Surface;
            for (int j = i + 1; j < surfs.Count; j++)
            {
                var srfj = surfs[j];
                if (srfj is null)
                    continue;
                Cylinder cTwo = (Cylinder)srfj.Surface;
                // The merged surface takes srfi's color; the inner loop stops because srfi is used
                // up.
                if (TryCombineCylinders(cOne, cTwo) is Cylinder cNew)
                {
                    E3Surface srfNew = new(cNew) { Color = srfi.Color };
                    Replace(srfi, srfj, srfNew);
                    surfs.Add(srfNew);
                    surfs[i] = surfs[j] = null;
                    break;
                }
            }
        }

        surfs.Clear();
        surfs.AddRange(model.Entities.OfType<E3Surface>().Where(a => a.Surface is Polygon3));
        // ReplaceSurface changes the entities in place, so the Plane query below also finds them.
        surfs.ForEach(a => a?.ReplaceSurface(((Polygon3)a.Surface).ToPlane()));


        // Merge planes that are continous
        surfs.Clear();
        surfs.AddRange(model.Entities.OfType<E3Surface>().Where(a => a.Surface is Plane));
        // pts[k] belongs to surfs[k]; both lists grow together and entries are never removed, so
        // an index keeps pointing at the same surface.
        List<Point3> pts = surfs.Select(a => ((Plane)a.Surface).PtOnFace).ToList();

        for (int i = 0; i < surfs.Count; i++)
        {
            var srfi = surfs[i];
            if (srfi is null)
                continue;
            Plane pOne = (Plane)srfi.Surface;
            Vector3 nOne = pOne.Normal;
            PlaneDef pDefOne = new(pOne.PtOnFace, nOne);
            for (int j = i + 1; j < surfs.Count; j++)
            {
                var srfj = surfs[j];
                if (srfj is null)
                    continue;
                Plane pTwo = (Plane)srfj.Surface;
                // Only check close planes
                if (pDefOne.Dist(pts[j]) > 0.001)
                    continue;
                // Only check near parallel
                double cos = Math.Abs(pTwo.Normal.CosineToAlreadyNormalized(nOne));
                // Because of Math.Abs, normals within about 0.11 degrees of each other pass,
                // whether they point the same way or opposite ways.
                if (cos < 0.999998)
                    continue;
                if (TryCombinePlanes(pOne, pTwo) is Plane pNew)
                {
                    E3Surface srfNew = new(pNew) { Color = srfi.Color };
                    Replace(srfi, srfj, srfNew);
                    surfs.Add(srfNew); // Added surf must match indexes of pointing array
                    pts.Add(pNew.PtOnFace);
                    surfs[i] = surfs[j] = null; // Deleted surf retain position, to not shuffle indexes
                    break;
                }
            }
        }
        model.Entities.RemoveRange(mRemove);
        model.Entities.AddRange(mAdd);
    }

    /// <summary>
    /// Example: A+B gives C, so mAdd={C} and mRemove={A,B}; then C+D gives E, so mAdd={E} and
    /// mRemove={A,B,D}.
    /// </summary>
    private void Replace(E3Surface s1, E3Surface s2, E3Surface sNew)
    {
        mAdd.Add(sNew);
        if (!mAdd.Remove(s1))
            mRemove.Add(s1);
        if (!mAdd.Remove(s2))
            mRemove.Add(s2);
    }

    /// <summary>
    /// Returns null unless the radii are equal, cA's axis ends lie on cB's axis line and the outer
    /// contours stitch.
    /// </summary>
    static Cylinder TryCombineCylinders(Cylinder cA, Cylinder cB)
    {
        if (!cA.Radius.EQ(cB.Radius))
            return null;
        cA.GetAxis(out Point3 a0, out Point3 a1);
        cB.GetAxis(out Point3 b0, out Point3 b1);
        // A squared distance of 1e-4 allows 0.01 off the line.
        if (a0.DistToLineSq(b0, b1) > 1e-4 ||
            a1.DistToLineSq(b0, b1) > 1e-4)
            return null;
		Contour3 ctA = cA.OuterContour, ctB = cB.OuterContour;
		// Rejects the pair only when both contours contain a semicircle arc.
		if (ctA.Curves.OfType<Arc3>().Any(a => a.IsSemiCircle))
            if (ctB.Curves.OfType<Arc3>().Any(a => a.IsSemiCircle))
				return null;
		// The tight tolerance is tried first and the looser one only if it fails.
		Contour3 ctC = ctA.Stitch(ctB, 1e-12) ?? ctA.Stitch(ctB, 1e-6);
        // The result keeps cA's axis and starts at the first curve of the stitched contour.
        return ctC is null ? null : new Cylinder(a0, a1,ctC.Curves[0].Start, new[] { ctC });
    }

    /// <summary>
    /// Combine if touch and seam is touch.
    /// Works for flat, slightly curved as well as curved surfaces
    /// </summary>
    static Plane TryCombinePlanes(Plane pA, Plane pB)
    {
        Contour3 ctA = pA.OuterContour, ctB = pB.OuterContour;
        // A stitched outer contour is accepted only without slits; otherwise the code tries
        // fitting one plane into a hole of the other.
        Contour3 ctC = ctA.Stitch(ctB, 1e-12, 8) ?? ctA.Stitch(ctB, 1e-6, 8);
        if (ctC is not null && !ctC.HasSlits)
        {
            List<Contour3> trims = [ctC];
            // Skip(1) keeps every trim of both planes except the first, which is treated as the
            // outer one.
            trims.AddRange(pA.XYZTrims.Skip(1));
            trims.AddRange(pB.XYZTrims.Skip(1));
            return new Plane(trims, pA.Normal);
        }
        // Both roles are tried: pB inside a hole of pA, then pA inside a hole of pB.
        return StitchIntoInnerContour(pA, pB) ?? StitchIntoInnerContour(pB, pA);
    }

    /// <summary>
    /// Stitches small's outer contour to the first inner contour of big that gives a slit-free
    /// result; that contour is replaced by the stitched one, and small's inner trims are added.
    /// </summary>
    internal static Plane StitchIntoInnerContour(Plane big, Plane small)
    {
        // Use the outer contour of small
        Contour3 ctSmOc = small.OuterContour;
        // Use any contour of big
        foreach (Contour3 ctBg in big.XYZTrims.Except(big.OuterContour))
        {
            Contour3 ctStitched = ctSmOc.Stitch(ctBg, 1e-12, 16) ?? ctSmOc.Stitch(ctBg, 1e-6, 16);
            if (ctStitched is not null && !ctStitched.HasSlits)
            {
                List<Contour3> trims = [.. big.XYZTrims.Except(ctBg)];
                trims.Add(ctStitched);
                trims.AddRange(small.XYZTrims.Except(ctSmOc));
                return new Plane(trims, big.Normal);
            }
        }
        return null;
    }
}
