/*
 * Draws a magenta marker box of size 1 at the parameter midpoint of each candidate cut curve,
 * showing each paired edge only once. The view model wraps no object (base receives null), so it
 * only draws the curves it was given.
 */
using System.Collections.Generic;

namespace Flux
{
    internal class DebugCutCandidateVM : VModel
    {
        private readonly List<Curve3> mCurves;

        public DebugCutCandidateVM(IEnumerable<Curve3> candidateCuts) : base(null)
        {
            mCurves = candidateCuts.ToList();
        }

        public override void Draw()
        {
            Lux.Color = Color32.Magenta;

            // Holds the PairId of every curve already drawn, so the partner is skipped later.
            // Example: if curve 5 has pair 9 and curve 9 has pair 5, curve 5 is drawn and 9
            // recorded, then curve 9 is skipped.
            var set = new HashSet<uint>();
            foreach (var c in mCurves)
            {
                if (set.Contains(c.EdgeId))
                    continue;

                var u = c.Domain.T0 + c.Domain.TSpan / 2;
                var csys = TrimUtil.CreateArbitraryCS(c.Evaluate(u), c.EvalTangent(u));
                var m = TrimUtil.MakeBox(csys, 1d);
                Lux.DrawMesh(m);

                set.Add(c.PairId);
            }
        }
    }
}
