/*
 * Checks whether a set of trimmed surfaces closes into a solid by pairing every 3D trim edge with
 * a partner edge. The constructor first builds 3D trims from UV trims on surfaces that have none.
 * IsSolid then runs GatherProblemEdges once and caches the result. Edges are paired first through
 * their stored EdgeId/PairId links in mEdgeMap, and leftovers are matched by AreSame in
 * MatchUnpaired, which writes the links. If edge ids collide, all edges are renumbered and matched
 * only through MatchUnpaired.
 */
using Seg = Flux.Segment;

namespace Flux;

/// <summary>A shell that yields a solid</summary>
public sealed class SolidShell
{
	List<Surface> mSurfaces;
	List<Curve3> mProblemEdges;
	readonly Dictionary<uint, Curve3> mEdgeMap = [];
	bool? _isSolid;

	public SolidShell(IEnumerable<Surface> surfaces) 
	{
		// Surfaces that already carry XYZ trims are left alone; for the rest, each UV trim curve
		// is evaluated on the surface and added as a 3D contour.
		foreach (var s in mSurfaces = surfaces.ToList())
		{
			if (!s.NoXYZTrims) continue;
			if (s.NoUVTrims)
				FX.Out(EOut.Chatter, "Missing trims...");
			else s.UVCurves.ToList().ForEach(a => s.AddContour(s.Evaluate(a)));
		}
	}
	public IEnumerable<Surface> GSurfaces => mSurfaces;
	public bool IsSolid
	{
		get
		{
			// Computed on first access only, so later changes to the surfaces are not reflected in
			// the cached value.
			if (!_isSolid.HasValue)
			{
				mProblemEdges = GatherProblemEdges();
				_isSolid = mProblemEdges == null;
			}
			return _isSolid.Value;
		}
	}
	/// <summary>
	/// Returns null when every edge found a partner, otherwise the edges left unmatched; as side
	/// effects it fills mEdgeMap and may rewrite EdgeId and PairId on the curves.
	/// </summary>
	List<Curve3> GatherProblemEdges()
	{
		var freeEdges = new HashSet<Curve3>();
		var impairedEdges = new List<Curve3>();
		var hadPanic = false;
		foreach (var e in mSurfaces.SelectMany(a => a.XYZTrims).SelectMany(a => a.Curves))
		{
			if (e.EdgeId == 0 && BA.DeveloperMC)// Should never hit
				FX.Out(EOut.Warning, "Shell: Edge id must not be zero");
			// Dictionary.Add throws on a repeated EdgeId, which abandons id-based pairing and
			// switches to the renumbering branch below.
			try { mEdgeMap.Add(e.EdgeId, e); }
			catch (ArgumentException) { if (BA.DeveloperMC) FX.Out(EOut.Warning, "Shell: Panic - duplicate edge id"); hadPanic = true; mEdgeMap.Clear(); break; }
		}

		if (!hadPanic)
		{
			//Could do this in the above loop, but...
			HashSet<uint> pairedEdges = [];
			foreach (var e in mSurfaces.SelectMany(a => a.XYZTrims).SelectMany(a => a.Curves))
			{
				// Skips the second edge of a pair already confirmed from its partner's side.
				if (pairedEdges.Contains(e.EdgeId)) continue;
				if (e.PairId == 0) { freeEdges.Add(e); continue; }
				if (mEdgeMap.TryGetValue(e.PairId, out var pair))
				{
					// A one-sided link: e points at pair but pair points elsewhere, so both are
					// appended to impairedEdges as consecutive items.
					if (pair.PairId != e.EdgeId)//#346
					{
						impairedEdges.Add(e);
						impairedEdges.Add(pair);
					}
					else
						pairedEdges.Add(e.PairId);//Already have the info
				}
				else
					freeEdges.Add(e);
			}

			// The lambda sets each partner's PairId back to its edge's EdgeId, turning one-sided
			// links into mutual ones.
			impairedEdges.ForEachPair((edge, pair) => pair.PairId = edge.EdgeId);
			if (BA.DeveloperMC && impairedEdges.Any())
				FX.Out(EOut.Info, $"Shell: {impairedEdges.Count} impaired edges");

			if (freeEdges.Any())
			{
				// Free edges that are already in an impaired pair are kept out of geometric
				// matching.
				var unpairedEdges = freeEdges.Where(a => !impairedEdges.Contains(a)).ToList();

				if (BA.DeveloperMC && unpairedEdges.Any())
					FX.Out(EOut.Info, $"Shell: {unpairedEdges.Count} unpaired edges");

				// MatchUnpaired removes matched edges from the list in place, so the count checked
				// next is what stays free.
				MatchUnpaired(unpairedEdges);

				// Leftover edges are returned only when BA.DeveloperMC is set; otherwise execution
				// falls through to return null.
				if (BA.DeveloperMC && unpairedEdges.Any())// Should never hit
				{
					FX.Out(EOut.Info, $"Shell: {unpairedEdges.Count} Free edges");
					return unpairedEdges;
				}
			}
		}
		else
		{
			// Manual
			var unpairedEdges = mSurfaces.SelectMany(a => a.XYZTrims).SelectMany(a => a.Curves).ToList();
			// Renumbers every edge 1, 2, 3 and so on in traversal order so ids are unique before
			// matching.
			uint edgeId = 0;
			unpairedEdges.ForEach(a => a.EdgeId = ++edgeId);
			MatchUnpaired(unpairedEdges);
			if (unpairedEdges.Any())
			{
				if (BA.DeveloperMC) FX.Out(EOut.Chatter, "Shell: Free edges");
				return unpairedEdges;
			}
		}

		return null;
	}

	/// <summary>
	/// Edges match if their ids point at each other, or if they have the same curve type and their
	/// endpoints agree within threshold in either direction; e.g. (0,0,0)-(1,0,0) matches
	/// (1,0,0.0005)-(0,0,0) reversed.
	/// </summary>
	static bool AreSame(Curve3 a, Curve3 b, double threshold = 0.001)
	{
		if (a.PairId == b.EdgeId && a.EdgeId == b.PairId)
			return true;
		if (a.GetType() != b.GetType())
			return false;
		return !((!a.Start.EQ(b.Start, threshold) || !a.End.EQ(b.End, threshold))
			&& (!a.Start.EQ(b.End, threshold) || !a.End.EQ(b.Start, threshold)));
	}
	/// <summary>
	/// Greedy pairing: each edge takes the first later edge AreSame accepts and links both ways.
	/// Removing j before i keeps i valid, and --i revisits the index that now holds the next edge.
	/// </summary>
	static void MatchUnpaired(List<Curve3> unpairedEdges)
	{
		for (var i = 0; i < unpairedEdges.Count; ++i)
		{
			var a = unpairedEdges[i];
			for (var j = i + 1; j < unpairedEdges.Count; ++j)
			{
				var b = unpairedEdges[j];
				if (AreSame(a, b))
				{
					a.PairId = b.EdgeId;
					b.PairId = a.EdgeId;
					unpairedEdges.RemoveAt(j);
					unpairedEdges.RemoveAt(i);
					--i;
					break;
				}
			}
		}
	}

	/// <summary>
	/// True when no EdgeId repeats, no PairId repeats, and every EdgeId also appears as some edge's
	/// PairId.
	/// </summary>
	static bool VerifyOneToOneConnection(IReadOnlyList<Surface> surfaces)
	{
		var edges = new HashSet<uint>();
		var pairedEdges = new HashSet<uint>();
		foreach (var edge0 in surfaces.SelectMany(a => a.XYZTrims).SelectMany(a => a.Curves))
		{
			if (!edges.Add(edge0.EdgeId)) return false;
			if (!pairedEdges.Add(edge0.PairId)) return false;
		}
		return edges.All(pairedEdges.Contains);
	}
	/// <summary>
	/// An EdgeId of zero is treated as marking a free edge.
	/// </summary>
	static bool HasFreeEdges(IReadOnlyList<Surface> surfaces)
	{
		return surfaces.SelectMany(a => a.XYZTrims).SelectMany(a => a.Curves).Any(a => a.EdgeId == 0);
	}
}
