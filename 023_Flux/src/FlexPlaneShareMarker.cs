using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// Planes and Flexes in a Model have curves that share parts of one or more edges.
/// Through those shared edges the flex is connected to a plane.
/// In order to know if a plane has a 'hole' on one side because a flex is connected there
/// the shared edges must be known.
/// </summary>
public class FlexPlaneShareMarker(Model3 model)
{
	private readonly Model3 mModel = model;
	private readonly PoseSheet mPose = new(model, PoseSheet.ETech.Model, true);
	private readonly Dictionary<E3Plane, PlaneData> mDict = [];

	/// <summary>
	/// Mark all Curves that are shared with a Flex.
	/// Make the shared curves disjunct from the loose curves.
	/// Determine for each plane the flange in hole.
	/// </summary>
	public void Mark()
	{
		// The dictionary is filled here, so this reset must run before any marking step reads
		// mDict.
		ResetFlangeInHole();
		MarkEdgesFromFlexes();
		GatherFreeEdgesFromPlanes();
		// Propagation runs last so that flags set by every flex reach all windward descendants.
		PropagateFlangeInHole();
	}
	void GatherFreeEdgesFromPlanes()
	{
		foreach (PlaneData kvp in mDict.Values)
		{
			E3Plane plane = kvp.Plane;
			List<Pline> pls = [];
			// Gather shared segments and remaining loose segments
			for (int i = 0; i < plane.TrueShape.Length; i++)
			{
				List<SegShare> share = kvp.Share[i];
				// Sorting lets neighbouring shares on the same segment be merged in one backward
				// pass.
				share.Sort(); // by part, then segment
								// Combine consecutive
				for (int j = share.Count - 1; j >= 1; j--)
				{
					SegShare first = share[j - 1];
					SegShare last = share[j];
					if (first.Merge(last))
					{
						share.RemoveAt(j);
						// first is a struct copy, so the merged value must be written back into
						// the list.
						share[j - 1] = first;
					}
				}

				// Decompose the part's curve in segments between share
				Pline org = plane.TrueShape[i];

				if (share.Count == 0)
				{
					pls.Add(org);
					continue;
				}
				// int.MaxValue never equals a segment index, so the walk below stops at this
				// sentinel instead of reading past the end.
				share.Add(new SegShare { NSeg = int.MaxValue, Lie0 = 0, Lie1 = 0 });
				// Add a dummy element for completion, but then the NSeg shall not be 
				// equal to the original.NSeg, because then it would run off the circuit.

				// Now decompose the part into segments without touching the share segments
				// The touching segments MarkLastSegOverlapping().
				int k = 0;
				SegShare seg = share[k];
				Pline curve = new();
				for (int iSrc = 0, qty = org.Count; iSrc < qty; iSrc++)
				{
					Segment source = org[iSrc];
					if (seg.NSeg != iSrc)
					{
						curve.Add(source);
						continue;
					}
					// begin of this part is touched by seg
					double lie0 = 0;
					if (source.IsCurved)
						Except.Incomplete(); // Code not tested yet. Known to fail.
					// Each shared piece is added as its own segment, with the loose gap before it
					// added separately, so shared and loose parts never overlap.
					do
					{
						if (!seg.Lie0.EQ(lie0))
						{
							curve.Add(new Segment(source.GetPointAt(lie0), source.GetPointAt(seg.Lie0)));
						}
						curve.Add(new Segment(source.GetPointAt(seg.Lie0), source.GetPointAt(seg.Lie1)));
						curve.MarkLastSegOverlapping();
						lie0 = seg.Lie1;
						seg = share[++k];
					}
					while (seg.NSeg == iSrc); // Multiple shared segs in this little plane segment
					// Adds the loose tail after the last share unless the share reached the
					// segment end.
					if (!lie0.EQ(1))
					{
						curve.Add(new Segment(source.GetPointAt(lie0), source.B));
					}
				}
				pls.Add(curve.Close());
			}

			// Freezing is done after all contours are rebuilt, and SetTrueShape receives the whole
			// set at once.
			pls.ForEach(a => a.IsFrozen = true);
			plane.SetTrueShape(pls, false);
		}
	}

	/// <summary>
	/// Mark the edges of planes that are part of a flex's socket.
	/// Do  that to find planes with a hole
	/// Also - one side's plane (Leeward/Windward) must have a no-flange-inhole contour.
	/// </summary>
	void MarkEdgesFromFlexes()
	{
		List<Point2> lwShared = [], wwShared = [];
		foreach (E3Flex flex in mModel.Flexes)
		{
			if (flex.IsShimFlex)
				continue;
			double flatLength = flex.FlatLength;
			Matrix3 xflxToMC = Matrix3.To(flex.Socket) * mPose[flex].XfmToMC;
			foreach (Segment seg in flex.OuterTrims.SelectMany(a => a.Segs))
			{
				if (seg.IsCurved)
					continue;
				// Only straight segments lying along a constant Y can lie on the socket line at Y
				// zero or Y flatLength.
				if (seg.A.Y.EQ(seg.B.Y, 0.001))
				{
					// Note the segment can be in many places matching this condition.
					// Arcs for instance crossing the socket line.
					if (seg.A.Y.IsZero(0.001))
					{
						// Y is snapped to the exact socket line so small deviations do not carry
						// into model coordinates.
						Point2 a = seg.A.WithY(0), b = seg.B.WithY(0);
						lwShared.Add((Point2)(a * xflxToMC));
						lwShared.Add((Point2)(b * xflxToMC));
					}
					else if (seg.A.Y.EQ(flatLength, 0.001))
					{
						Point2 a = seg.A.WithY(flatLength), b = seg.B.WithY(flatLength);
						wwShared.Add((Point2)(a * xflxToMC));
						wwShared.Add((Point2)(b * xflxToMC));
					}
				}
			}

			int nContour = 0; // contour number where flange in a hole is *not* allowed
			// The leeward result decides the flange-in-hole flag for both the windward planes and
			// the flex.
			bool isLwNoFiH = Mark((E3Plane)flex.Leeward, lwShared, ref nContour);
			foreach (E3Plane plane in flex.Windward.OfType<E3Plane>().ToArray())
			{
				Mark(plane, wwShared, ref nContour);
				if (!isLwNoFiH)
					plane.IsFlangeInHole = true;
			}

			if (!isLwNoFiH)
				flex.IsFlangeInHole = true;
			flex.SocketContour = nContour;

			// The lists are reused for the next flex and must not carry its points over.
			lwShared.Clear();
			wwShared.Clear();
		}
	}

	bool Mark(E3Plane plane, List<Point2> shared, ref int nContour)
	{
		Matrix3 xfmp2mc = plane.Xfm * mPose[plane].XfmToMC;
		PlaneData share = mDict[plane];
		bool isNoFiH = true;
		// Points come in pairs, each pair being the two ends of one shared flex segment.
		for (int i = 0; i < shared.Count; i += 2)
		{
			Point2 a = shared[i], b = shared[i + 1];
			for (int iContour = plane.TrueShape.Length - 1; iContour >= 0; iContour--)
			{  // Siding linetypes are pretty sure on the yTop contour (highest number)
				Pline contour = plane.TrueShape[iContour];
				List<SegShare> byContour = share.Share[iContour];
				for (int iSeg = 0, iQty = contour.Count; iSeg < iQty; iSeg++)
				{
					Segment seg = contour[iSeg];
					if (seg.IsCurved)
						continue;
					Point2 c = (Point2)(seg.A * xfmp2mc), d = (Point2)(seg.B * xfmp2mc);
					// Both ends must lie within 0.01 (squared distance 1e-4) of the edge's line,
					// otherwise the edge is not shared.
					if (a.DistToLineSq(c, d) > 1e-4)
						continue;
					if (b.DistToLineSq(c, d) > 1e-4)
						continue;

					// Clamped to 0..1 so a flex edge longer than the plane edge marks only the
					// part inside it.
					double iLwShared = a.SnappedLieOn(c, d).Clamp();
					double iWwShared = b.SnappedLieOn(c, d).Clamp();

					BA.Sort(ref iLwShared, ref iWwShared);
					// Pieces shorter than 1e-6 of the edge length are ignored, so touching at a
					// single point is not a share.
					if (iWwShared < iLwShared + 1e-6)
						continue;
					byContour.Add(new SegShare { NSeg = iSeg, Lie0 = iLwShared, Lie1 = iWwShared });
					// Contour 0 is the outer contour; a share on any inner contour means the flex
					// starts inside a hole.
					if (iContour > 0)
					{ // Sliced puds however never are part of a flex. 
						isNoFiH = false;
						nContour = iContour;
					}
				}
			}
		}
		return isNoFiH;
	}

	/// <summary>
	/// Initial - set all to false
	/// </summary>
	void ResetFlangeInHole()
	{
		foreach (E3Thick th in mModel.Entities.OfType<E3Thick>())
		{
			th.IsFlangeInHole = false;
			if (th is E3Plane plane)
				mDict.Add(plane, new PlaneData(plane));
		}
	}

	/// <summary>
	/// Propagate the IsFlangeInHole to all structural windward
	/// </summary>
	void PropagateFlangeInHole()
	{
		mModel.Entities.OfType<E3Thick>()
			.Where(a => a.IsFlangeInHole)
			.SelectMany(a => a.WindwardDescendants)
			.ForEach(a => a.IsFlangeInHole = true);
	}

	struct SegShare : IComparable<SegShare>
	{
		/// <summary>
		/// The segment is the origin of another segment that is shared.
		/// We need to know if we have multiple segments shared
		/// </summary>
		public int NSeg;
		public double Lie0, Lie1;
		public int CompareTo(SegShare other)
		{
			// Subtraction is used as the comparison; the sentinel int.MaxValue against
			// non-negative indices does not overflow.
			int iComparison = NSeg - other.NSeg;
			if (iComparison != 0)
				return iComparison;
			iComparison = Lie0.CompareTo(other.Lie0);
			if (iComparison != 0)
				return iComparison;
			return Lie1.CompareTo(other.Lie1);
		}

		/// <summary>
		/// See if next can be merged with this
		/// </summary>
		public bool Merge(SegShare next)
		{
			if (NSeg != next.NSeg)
				return false;
			// Overlapping or touching pieces, within 1e-6, are merged; a gap keeps them apart.
			if (next.Lie0 > Lie1 + 1e-6)
				return false;
			// Assumes next starts no earlier, which holds after sorting; Lie1 is taken from next
			// even if it is shorter.
			Lie1 = next.Lie1;
			return true;
		}
	}
	class PlaneData
	{
		public readonly E3Plane Plane;
		public readonly List<List<SegShare>> Share;
		public PlaneData(E3Plane ep)
		{
			Plane = ep;
			Share = new List<List<SegShare>>();
			// One share list per contour, kept in the same order as TrueShape.
			for (int i = 0; i < ep.TrueShape.Length; i++)
			{
				Share.Add([]);
			}
		}
	}
}
