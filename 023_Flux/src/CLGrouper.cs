/*
 * Finds placements that can share a cut. A sweep over each placement's straight outline segments
 * of length 13 or more bunches two placements when an entering edge is parallel to an active edge,
 * lies exactly one kerf width from its line, and overlaps it by at least the kerf. The bunches
 * come back as lists of placements.
 */
using System;
using System.Collections.Generic;
using static Flux.MiscExtensions;

namespace Flux {
	internal class CLGrouper : Scanner<CLGrouper.PEdge> {
		Buncher mBuncher;
		readonly double mKerfWidth;

		public CLGrouper(double kerfWidth) : base(false, kerfWidth + 0.001) {
			IntersectionChecks = false;
			mKerfWidth = kerfWidth;
		}

		public IEnumerable<List<FlatArranger.Placement>> GetCLGroups(List<FlatArranger.Placement> pcmts) {
			Reset();
			mBuncher = new Buncher(pcmts.Count);

			for (int i = 0, icnt = pcmts.Count; i < icnt; i++) {
				foreach (Pline loop in pcmts[i].PartOutlines)
					foreach (Segment seg in loop.Segs)
						if (!seg.IsCurved && seg.Length >= 13) Add(new PEdge(seg, i));
			}

			RunScan();

			return mBuncher.GetBunches<FlatArranger.Placement>((n) => pcmts[n]);
		}

		protected override void OnEntering(PEdge edge) {
			foreach (var active in Active) {
				if (EQ(edge.Slope, active.Slope, 0.001) &&
					EQ(edge.A.DistToLine(active.A, active.B), mKerfWidth, 0.001)) {
					// Near-horizontal edges compare X ranges, the others Y ranges; e.g. with kerf
					// 1, X ranges [0,100] and [99.5,200] overlap by only 0.5 and are skipped.
					if (edge.Slope < Math.PI / 4 || edge.Slope > (Math.PI / 4) * 3) {
						if (active.XMax < edge.XMin + mKerfWidth) continue;
						if (active.XMin > edge.XMax - mKerfWidth) continue;
					}
					else {
						if (active.B.Y < edge.A.Y + mKerfWidth) continue;
						if (active.A.Y > edge.B.Y - mKerfWidth) continue;
					}

					mBuncher.Bunch(edge.PcmtIndex, active.PcmtIndex);
				}
			}
		}

		public class PEdge : Edge {
			public readonly int PcmtIndex;
			public readonly float Slope;

			public PEdge(Segment sd, int pcmtIndex) : base(sd) {
				PcmtIndex = pcmtIndex;

				// Folds the slope into [0, π) so that opposite directions match; e.g. -π/2 becomes
				// π/2 and π becomes 0.
				double ang = sd.Slope;
				if (ang < 0) ang += Math.PI;
				if (EQ(ang, Math.PI, 0.001)) ang = 0;
				Slope = (float)ang;
			}
		}
	}
}
