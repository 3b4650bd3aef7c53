/*
 * Computes and caches the outline where a cutting plane of a given direction meets one thick
 * entity at a given position along it. For a plane entity the outline is a rectangle that spans
 * the contour's extent across the cut and the signed thickness, then offset inward. For a flex
 * entity it is a band traced on both sides of the spine at that position. Each result is stored so
 * repeat queries skip the geometry, including null for a direction the entity cannot be cut in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux.Internal
{
	internal class FTEntity
	{
		private readonly Entity3 mEnt;
		private readonly List<Tuple<Vector3, int, List<Point3>>> mSlices = new List<Tuple<Vector3, int, List<Point3>>>();

		public FTEntity(E3Thick ent)
		{
			mEnt = ent;
		}

		public List<Point3> GetCrossSection(Vector3 dir, double lie)
		{
			// The position is keyed to hundredths, so 1.234 and 1.2349 share key 123; planes use 0
			// whatever the position.
			var iLie = (int)Math.Round(lie * 100);

			if (mEnt is E3Plane)
			{
				iLie = 0;
			}

			foreach (var v in mSlices)
			{
				// The absolute cosine lets opposite directions hit the same cache entry.
				if (v.Item2 == iLie && Math.Abs(dir.CosineTo(v.Item1)) > 1 - 1e-4)
				{
					return v.Item3;
				}
			}

			List<Point3> csPts;
			if (mEnt is E3Plane epi)
			{
				var wfxfm = Vector3.ZAxis * epi.Xfm;
				var pvec = dir * wfxfm;

				if (Math.Abs(wfxfm.CosineTo(dir)) > 1e-4)
				{
					mSlices.Add(Tuple.Create<Vector3, int, List<Point3>>(dir, iLie, null));
					return null;
				}

				Matrix3.ToAndFrom(Point3.Zero * epi.Xfm, pvec, wfxfm, out var fxfm, out var lfxfm);

				var lo = 1e+20;
				var hi = -1e+20;
				var mat = epi.Xfm * lfxfm;

				foreach (var p in epi.Contours[0].Discretize(1, 0))
				{
					var t = p * mat;

					if (t.X < lo)
					{
						lo = t.X;
					}

					if (t.X > hi)
					{
						hi = t.X;
					}
				}

				var thk = epi.IsFlipped ? -epi.Thickness : epi.Thickness;

				lo -= .09;
				hi += .09;

				var pline = new Pline(Geo.P2(lo, 0, hi, 0, hi, thk, lo, thk));

				pline = pline.CloseCCW().QuickOffset(-.1);

				csPts = pline.Nodes.Select(a => a * fxfm).ToList();
			}
			else
			{
				var flex = mEnt as E3Flex;
				var rad = flex.Thickness / 2 - .1;

				if (Math.Abs(dir.CosineTo(flex.Socket.VecX)) < 1 - 1e-4)
				{
					mSlices.Add(Tuple.Create<Vector3, int, List<Point3>>(dir, iLie, null));
					return null;
				}

				var fxfm = Matrix3.Between(flex.GetPlugCS(lie), flex.Socket);
				var pts = flex.Spine.GetSpine(lie).DiscretizeWithTangent(.1);
				var lft = new Pline();
				var rgt = new Pline();

				foreach (var pt in pts)
				{
					var sli = pt.SlopeIn + Math.PI / 2;
					var dx = (Math.Cos(sli)) * rad;
					var dy = (Math.Sin(sli)) * rad;

					lft.Add(Geo.P2(pt.Pt.X + dx, pt.Pt.Y + dy));
					rgt.Add(Geo.P2(pt.Pt.X - dx, pt.Pt.Y - dy));
				}

				lft.Append(rgt.Reverse(), 1e-6);
				lft.CloseCCW();

				csPts = lft.Nodes.Select(a => a * fxfm).ToList();
			}

			mSlices.Add(Tuple.Create(dir, iLie, csPts));
			return csPts;
		}
	}
}
