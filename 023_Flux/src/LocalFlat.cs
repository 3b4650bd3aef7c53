using Flux.Hula;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	/// <summary>
	/// Computes the local flat shape for a bend operation.
	/// </summary>
	public partial class LocalFlat
	{
		/// <summary>
		/// Shape and Kind are parallel lists: Kind[i] classifies Shape[i], so every Add to one must
		/// be matched by an Add to the other in the same order.
		/// </summary>
		public enum EKind { MCOuter, MCHole, UserOuter, UserHole }

		private readonly double mHalfWidth;
		private readonly PoseSheet mPose0;
		private readonly DRange mSlab;

		public readonly List<Pline> Shape = new List<Pline>();
		public readonly List<EKind> Kind = new List<EKind>();
		private readonly double mYMaxBand, mYMinBand;
		private readonly BendOp Op;

		public LocalFlat(BendOp op, DRange span, double yMaxBand = 50, double yMinBand = -50, double zHeight = double.NaN)
		{
			Op = op;
			mHalfWidth = op.FlatWidth / 2;
			mPose0 = (op.Prebend ?? op).ZeroPoseSheet;

			// zHeight is not used in for deciding which is the appropriate model. yMaxBand and yMinBand are. zHeight 
			// is used only for finding interference between the workpiece and the model, therefore only after the 
			// decision has been made as to which is the appropriate. 
			double z = double.IsNaN(zHeight) ? op.MappingPt.Z : zHeight;
			// The slab is the sheet thickness padded by 0.1 on each side and shifted to height z;
			// with thickness 2 and z 10 it covers 9.9 to 12.1.
			mSlab = new DRange(-0.1, op.Owner.Thickness + 0.1).Translated(z);

			var entities = Op.Owner.Model.Entities.OfType<E3Thick>().Where(IncludeEntity).ToList();

			DRange xspan = span;
			// An empty span falls back to the op's full x-span, shifted into the same coordinates
			// as the unfolded geometry.
			if (xspan.IsEmpty)
				xspan = op.XFullSpan.Translated(op.MappingPt.X);

			this.mYMaxBand = yMaxBand;
			this.mYMinBand = yMinBand;
			var pls = new List<Pline>();
			var positive = new List<Pline>(); // The mc-created geometry coincides entirely to one side of the band, either the positive...
			var positiveInner = new List<Pline>();
			var negative = new List<Pline>(); // ...or the negative. The _Inner ones are the holes inside those geometries.
			var negativeInner = new List<Pline>();
			foreach (var ent in entities)
			{
				// This populates pls with all the geo. In theory pls would also be populated with inner and outer trims.
				// In practice we do not expect to see any trims on the geometries that we will be getting here.
				GetUnfolding(ent, pls, xspan);
				if (pls.Count != 0)
				{
					var outline = pls[0];
					if (outline.Bound.YMin < 0) // if this geometry dips into lower YSpace of the band...
					{
						negative.Add(pls[0]); // then the 1st poline out of the bunch geos considered goes here...
						negativeInner.AddRange(pls.Skip(1));// ...and the rest are treated as holes to be cut out.
					}
					if (outline.Bound.YMax > 0) // if this geometry dips into  upper YSpace of the band...
					{
						// A contour that straddles y = 0 goes into both lists; cloning here keeps
						// the positive list from sharing Pline objects with the negative list,
						// since the union step replaces and offsets entries per list.
						if (outline.Bound.YMin < 0)
						{
							// Switch to clone! Otherwise we mess up everything.
							for (int i = 0; i < pls.Count; i++) pls[i] = pls[i].Clone();
						}
						positive.Add(pls[0]); // then the 1st poline out of the bunch geos considered goes here...
						positiveInner.AddRange(pls.Skip(1)); // ...and the rest are treated as holes to be cut out.
					}
				}
			}

			// Only the outers are unioned; holes are kept as they are, so overlapping holes stay
			// as separate entries.
			UnionPlines(positive);
			UnionPlines(negative);

			foreach (var pl in positive)
			{
				Shape.Add(pl);
				Kind.Add(EKind.MCOuter);
			}
			foreach (var pl in positiveInner)
			{
				Shape.Add(pl);
				Kind.Add(EKind.MCHole);
			}
			foreach (var pl in negative)
			{
				Shape.Add(pl);
				Kind.Add(EKind.UserOuter);
			}
			foreach (var pl in negativeInner)
			{
				Shape.Add(pl);
				Kind.Add(EKind.UserHole);
			}
			// Shifting by the mapping point puts x = 0 at the op's mapping point, which is the
			// frame the public checks take their x in.
			foreach (var pl in Shape) pl.Move(-Op.MappingPt.X, 0);
		}

		/// <summary>Checks if at position 'x' the flange is wide enough so that a micro-bend-aid wouldn't overlap..
		/// It could be, e.g., that the part is bent downward forming a deep hole at 'x' and then a flat at xMin()
		/// comes up. In that case we don't want the bend aid to start below the flat, once we raise our fingers.</summary>
		public bool FlangeWideEnough(double x, double wid)
		{
			// Below half the flat width plus 0.1 the aid lies inside the flat strip itself, so no
			// flange test is needed.
			if (wid < mHalfWidth + 0.1)
				return true;

			Point2 pt1 = new Point2(x, mHalfWidth + 0.1), pt2 = new Point2(x, wid);
			Point2 pt3 = new Point2(x, -mHalfWidth - 0.1), pt4 = new Point2(x, -wid);

			bool IsEdgeSafe = false, IsCenterSafe = false;
			for (int i = 0; i < Shape.Count; i++)
			{
				var k = Kind[i];
				if (k == EKind.MCHole || k == EKind.UserHole) continue;

				var pl = Shape[i];
				Bound2 bnd = pl.Bound;
				if (x < bnd.XMin || x > bnd.XMax) continue;

				if (k == EKind.MCOuter)
				{
					// The upper side needs both ends of the segment from just past the strip to
					// wid inside one MCOuter; the lower side needs the same in a UserOuter. Both
					// must hold to return true.
					if (pl.Contains(pt1) >= 0 && pl.Contains(pt2) >= 0) IsEdgeSafe = true;
				}
				else // Not a hole; the 2nd poline.
				{
					if (pl.Contains(pt3) >= 0 && pl.Contains(pt4) >= 0) IsCenterSafe = true;
				}
				if (IsCenterSafe && IsEdgeSafe) return true;
			}
			return false;
		}

		/// <summary>
		/// Verifies, in a more gross fashion that the flat is wide enough for at least a pair of micro contours to 
		/// be placed along its span.
		/// </summary>
		public bool FlangeWideEnough(double wid)
		{
			// Here the threshold is the bare half width, without the 0.1 margin used by the per-x
			// checks.
			if (wid < mHalfWidth) return true;

			foreach (var span in Op.UnmergedXSpans)
			{
				// The inset is 2*wid+1 but never more than half the span less 0.5, so min never
				// passes max; a span of 20 with wid 8 gives an inset of 9.5.
				double inset = System.Math.Min(2 * wid + 1, span.Length / 2 - 0.5);
				double min = span.Min + inset, max = span.Max - inset;

				var pt1 = new Point2(min, wid);
				var pt2 = new Point2(max, wid);

				bool Contained(EKind kind)
				{
					bool min_ok = false, max_ok = false;
					for (int i = 0; i < Shape.Count; i++)
					{
						if (Kind[i] != kind) continue;

						var poline = Shape[i];
						if (!min_ok && poline.QContains(pt1)) min_ok = true;
						if (!max_ok && poline.QContains(pt2)) max_ok = true;

						if (min_ok && max_ok) return true;
					}
					return false;
				}

				// Edge is contained in MCOuter #1
				if (!Contained(EKind.MCOuter)) return false;

				pt1 = new Point2(min, -wid);
				pt2 = new Point2(max, -wid);

				// Center is contained in UserOuter #1
				if (!Contained(EKind.UserOuter)) return false;
			}
			
			return true;
		}

		/// <summary>Returns whether a hole/notch or part of hole/notch lies
		/// within the y-range [-wid+.1, wid-.1]. This means that it's impossible
		/// to place a micro contour on the flange.</summary>
		public bool HoleNearFlex(double wid)
		{
			// Any inner trim on a flex is treated as a hole near the flex, whatever its position.
			if (Op.Flexes.Any(a => a.InnerTrims.Any()))
				return true;

			var yspan1 = new DRange(-wid + 0.1, wid - 0.1);
			for (int i = 0; i < Shape.Count; i++)
			{
				var kind = Kind[i];
				if (kind != EKind.MCHole && kind != EKind.UserHole) continue;

				var pl = Shape[i];
				var pl_ys = new DRange(pl.Bound.YMin, pl.Bound.YMax);
				if (pl_ys.Overlaps(yspan1)) return true;
			}

			foreach (E3Flex flex in Op.Flexes)
			{
				foreach (var pl in flex.OuterTrims)
				{
					var bb = pl.Bound;
					int YMinMatches = 0;
					int YMaxMatches = 0;
					foreach (var seg in pl.Segs)
					{
						if (seg.IsCurved) continue;
						double y;
						// The assignment takes y from the segment start; only horizontal straight
						// segments are counted.
						if ((y = seg.A.Y).EQ(seg.B.Y))
						{
							if (y.EQ(bb.YMin)) YMinMatches++; else if (y.EQ(bb.YMax)) YMaxMatches++;
						}
					}
					// More than one horizontal segment lying on the same extreme y of an outer
					// trim counts as a notch.
					if (YMaxMatches > 1 || YMinMatches > 1) return true;
				}
			}
			return false;
		}

		/// <summary>Tells whether a short-sighted vertical crossing with shape to the
		/// sides of position 'x' in the flat yields an empty set of (2D, yz-plane)
		/// Point2's. Only meant to check that it's safe to place bend aid at 'x' in
		/// the flat. Giving up on 3D testing to avoid false negatives. I.e. claims it
		/// can't place the bend aid when in reality it could.</summary>
		public bool IsSafeFromHole(double x, double wid)
		{
			if (wid < mHalfWidth + 0.1)
				return true;

			// 1) Checks if anywhere in Shape[] wid above and below x = no.
			// 2) Checks to the sides of this Poline if the intersection set is empty.

			var ints = new List<Point2>();


			Point2 pt1 = new Point2(x, 0), pt2 = new Point2(x, wid);
			Point2 pt3 = new Point2(x, 0), pt4 = new Point2(x, -wid);

			for (int i = 0; i < Shape.Count; i++)
			{
				var k = Kind[i];
				if (k == EKind.MCOuter || k == EKind.UserOuter) continue;

				var pl = Shape[i];
				Bound2 bnd = pl.Bound;
				// Holes whose bound misses x or lies wholly outside [-wid, wid] are skipped before
				// the costlier containment and intersection tests.
				if (x < bnd.XMin || x > bnd.XMax || bnd.YMin > wid || bnd.YMax < -wid) continue;

				// MC holes are probed upward from y = 0 and user holes downward, matching the
				// sides the outers were taken from.
				Point2 pt1n = k == EKind.MCHole ? pt1 : pt3;
				Point2 pt2n = k == EKind.MCHole ? pt2 : pt4;

				if (pl.Contains(pt1n) >= 0 || pl.Contains(pt2n) >= 0) return false;

				ints.Clear();
				// A vertical ray from the start point is kept only where its hits fall between the
				// two probe points (parameter 0 to 1).
				if (pl.GetFastIntersections(pt1n, System.Math.PI / 2, ints) && ints.Any(a => a.LieOn(pt1n, pt2n).Between(0, 1))) return false;
			}
			return true;
		}

		/// <summary>Only entities that lie flat within the slab at the bend height take part.</summary>
		private bool IncludeEntity(E3Thick ent)
		{
			var bd = mPose0[ent].Bound;
			return mSlab.Contains(bd.ZMin) && mSlab.Contains(bd.ZMax);
		}

		private void GetUnfolding(E3Thick ent, List<Pline> plines, DRange xspan)
		{
			plines.Clear();

			IEnumerable<Pline> plset = null;
			Matrix3 xfm = null;

			if (ent is E3Plane pl)
			{
				plset = pl.Contours;
				xfm = pl.Xfm * mPose0[pl].XfmToMC;
			}
			if (ent is E3Flex flex)
			{
				plset = flex.Trims;

				// Local flats are computed only when the flexes have been formed, so the sockets should be valid. 
				double b = new Bound2d(flex.Trims).YMin;
				CoordSystem socket = flex.Socket;
				xfm = Matrix3.To(ref socket) * mPose0[flex].XfmToMC * Matrix3.Translation(0, -b, 0);
			}
			if (xfm == null)
				return; // In particular, wipe geometric entities are not considered.
			foreach (Pline b in plset)
			{
				Pline a = new Pline(b.Discretize(0.5).Select(a => (Point2)(a * xfm))).Close();
				Bound2 bb = a.Bound;
				// Contours outside the y-band or the x-span are dropped; if nothing has been
				// collected yet the whole entity is abandoned, so the first kept contour must be
				// the outline.
				if (bb.YMin > mYMaxBand || (bb.YMax < mYMinBand) || (bb.XMax < xspan.Min || bb.XMin > xspan.Max))
				{
					// This geometry is completely outside the band and therefore irrelevant, when looking for a local flat.

					// Shorten time by performing an early return when there are no Y-contents in the band, even though 
					// X-contents might break into the band later down the list.
					if (plines.Count != 0)
						continue;
					else
						return;
				}
				///When polines cross the YZ-plane they lead to issues with an 
				///invalid local flat since the interior is not visible in the plane.
				///This happens when the part is moved back far enough and we should
				///ignore contours with both positive and negative points.
				///Note that the continue takes us back to the loop.
				if (plines.Count > 0 && bb.YMin < 0 && bb.YMax > 0)
					continue;
				plines.Add(a);
			}
		}

		private void UnionPlines(List<Pline> set)
		{
			if (set.Count <= 1) return;
			for (int i = 0; i < set.Count; i++)
			{
				Pline pl = set[i];
				// Contours with no winding are cloned and reversed before the offset.
				if (pl.Winding == EWinding.None)
					pl = pl.Clone().Reverse();

				// The 0.01 outward offset makes touching outlines overlap so the union can merge
				// them.
				set[i] = pl.QuickOffset(0.01);
			}
			// Extremely rare: Pline.Boolean can return a size > 2 result when run either Union or Boolean.AND. It's ok to run until gone; O(n^2)
			while (UnionAnyPair(set)) { }
		}

		private static bool UnionAnyPair(List<Pline> set)
		{
			for (int i = 0; i < set.Count; i++)
			{
				for (int j = 0; j < i; j++)
				{
					if (set[i].Bound.Intersects(set[j].Bound))
					{
						var res = Boolean.Union(new Pline[] { set[i], set[j] });
						// Results with more than one piece are left unmerged; the pair stays as it
						// is and the loop moves on.
						if (res.Count == 1)
						{
							set[i] = res[0];
							set.RemoveAt(j);
							return true;
						}
					}
				}
			}
			return false;
		}
	}
}
