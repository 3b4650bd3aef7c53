/*
 * Turns a set of surfaces into a TrimModel in four steps. Closed shells get boundary loops from
 * their sharp edges, in paired twin form; open surface sets get boundary loops from their unpaired
 * free edges. The surfaces are then flood-filled into regions across every pair-linked edge that
 * is not part of a loop. BodyOutlineModel tries to recognize the regions, and if it fails, the
 * surfaces are wrapped as an undefined model.
 */
using System.Diagnostics;

namespace Flux
{
    /// <summary>
    /// Builds a <see cref="TrimModel"/> from a collection of surfaces.
    /// Determines whether the surfaces form a solid shell or open surfaces. 
    /// </summary>
    internal sealed class TrimModelBuilder
    {
        private readonly TrimJob mJob;
        private readonly Surface[] mSurfaces;
        private readonly Matrix3 mAsmXfm;

        private TrimModelBuilder(TrimJob job, IReadOnlyList<Surface> surfaces, Matrix3 assemblyXfm, SurfacesInfo sinfo)
        {
            mJob = job;
            mSurfaces = surfaces.ToArray();
            mAsmXfm = assemblyXfm;
            SInfo = sinfo;
        }

        public static TrimModel Build(TrimJob job, IReadOnlyList<Surface> surfaces, Matrix3 assemblyXfm)
        {
            var sinfo = new SurfacesInfo(surfaces);
            var builder = new TrimModelBuilder(job, surfaces, assemblyXfm, sinfo);

            // Picks the edge source. Sharp edges of a closed shell come in pairs, which lead to
            // twin loops. Free edges of an open set have no partner, which leads to single loops.
            var isSolid = SurfacesInfo.IsShell(surfaces);
            var edges = isSolid
                ? builder.EnumSharpEdges().ToHashSet()
                : builder.EnumFreeEdges().ToHashSet();

            var trimLoops = isSolid
                ? builder.FormPairedTrimLoops(edges).ToList()
                : builder.FormTrimLoops(edges).ToList();



            var regions = builder.FormTrimRegions(trimLoops).ToList();
            // A null result means the regions did not form a recognizable body and outline. That
            // case falls back to an undefined model that keeps the raw surfaces.
            var body = BodyOutlineModel.Create(regions, sinfo);

            if (body == null)
            {
                FX.Out(EOut.Warning, "Got UNDEFINED model");
                return TrimModel.CreateUndefinedModel(job, surfaces, assemblyXfm);
            }

            FX.Out(EOut.Chatter, isSolid ? "Got SOLID model" : "Got SURFACE model");

            return new TrimModel(job, body, assemblyXfm);
        }

        public SurfacesInfo SInfo { get; }

        /// <summary>
        /// A NaN angle marks an edge that is not sharp. For a sharp edge both sides are yielded, so
        /// the later loop forming sees the two halves of every sharp seam.
        /// </summary>
        private IEnumerable<Curve3> EnumSharpEdges()
        {
            foreach (var edge in SurfacesInfo.EnumEdgesOnce(mSurfaces))
            {
                var ang = SInfo.ComputeSharpEdgeAngle(edge);

                if (!ang.IsNaN())
                {
                    yield return edge;                      // Yield Dominant Edge
                    yield return SInfo.EdgeById(edge.PairId); // Yield Recessive Edge (the pair)
                }
            }
        }

        /// <summary>
        /// An edge is free when its PairId is 0, meaning no neighbouring surface shares it.
        /// </summary>
        private IEnumerable<Curve3> EnumFreeEdges()
        {
            foreach (var edge in SurfacesInfo.EnumEdgesOnce(mSurfaces))
            {
                if(edge.PairId == 0)
                    yield return edge;
            }
        }


        /// <summary>
        /// Each region is found by a depth-first flood fill over mSurfaces. An edge that belongs to
        /// some trim loop is a wall and is recorded. Any other edge with a partner leads to the
        /// neighbouring surface. Each region then receives the distinct loops whose edges it
        /// touched.
        /// </summary>
        private IEnumerable<TrimRegion> FormTrimRegions(IList<TrimLoop> loops)
        {
            var pendingSurfaces = mSurfaces.ToHashSet();
            var regionSurfaces = new List<Surface>();
            var stack = new Stack<Surface>();

            var edgeIds = loops.SelectMany(a => a.GCurves).Select(a => a.EdgeId).ToHashSet();

            var regionEdgeIds = new List<uint>();
            while (pendingSurfaces.Any())
            {
                Debug.Assert(stack.None());

                regionEdgeIds.Clear();
                regionSurfaces.Clear();

                // Start a new region
                var surface = pendingSurfaces.First();
                pendingSurfaces.Remove(surface);
                stack.Push(surface);

                while (stack.Any())
                {
                    var s = stack.Pop(); // top
                    regionSurfaces.Add(s);

                    foreach (var e in s.XYZTrims.SelectMany(a => a.Curves))
                    {
                        // A loop edge is never crossed. Its id is collected so the region can
                        // later be attached to the loop that owns it.
                        if (edgeIds.Contains(e.EdgeId))
                        {
                            regionEdgeIds.Add(e.EdgeId);
                        }
                        else if(e.PairId != 0)
                        {
                            var sNext = SInfo.SurfaceByEdge(e.PairId);

                            // Remove succeeds only on the first visit, so each surface is pushed
                            // once and ends up in exactly one region.
                            if (pendingSurfaces.Remove(sNext))
                            {
                                stack.Push(sNext);
                            }
                        }
                    }
                }

                var tr = new TrimRegion(regionSurfaces);

                // ToDictionary requires each EdgeId to belong to only one loop; a repeated id
                // would throw here.
                var LoopMap = loops.SelectMany(l => l.GCurves.Select(c => (c.EdgeId, l))).ToDictionary(another => another.EdgeId, another => another.l);

                // Several walls of one region usually belong to the same loop. Distinct makes each
                // loop get added, and its region set, only once.
                regionEdgeIds.Select(a => LoopMap[a])
                    .Distinct()
                    .ForEach(a => tr.AddTrimLoop(a));

                yield return tr;

                // Ending here after the region that used up the last surface keeps the assert
                // after the loop from running on a complete pass.
                if (pendingSurfaces.None()) yield break;
            }

            Debug.Assert(false, "Program Error: Not all gsurfaces are accounted for");
        }

        private IEnumerable<TrimLoop> FormPairedTrimLoops(IReadOnlyCollection<Curve3> sharpEdges)
        {
            foreach (var twinLoop in SInfo.FormFullyPairedLoops(sharpEdges))
            {
                Debug.Assert(twinLoop.IsFullyPaired, "Dev check: FormPairedTrimLoops");

                var a = new TrimLoop(twinLoop.A.Curves.ToList());
                var b = new TrimLoop(twinLoop.B.Curves.ToList());

                // Both calls are needed, because SetAsPair links only the loop it is called on.
                a.SetAsPair(b);
                b.SetAsPair(a);

                yield return a;
                yield return b;
            }
        }

        /// <summary>
        /// Loops built from free edges have no partner, so they are left unpaired.
        /// </summary>
        private IEnumerable<TrimLoop> FormTrimLoops(IReadOnlyCollection<Curve3> freeEdges)
        {
            return SInfo.FormClosedLoops(freeEdges).Select(a => new TrimLoop(a));
        }
    }
}
