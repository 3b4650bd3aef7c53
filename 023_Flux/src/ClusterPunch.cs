/*
 * Groups punch steps into one step that borrows the first punch's entity, config, tool and angle,
 * runs from its start to the last punch's end and yields their hits in order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux {
	internal class ClusterPunch : PunchStep {
		PunchStep[] mPunches;

		public ClusterPunch(IList<PunchStep> punches) :
			base(punches[0].Entity, punches[0].Config, punches[0].Tool, punches[0].ToolAngle) {
			mPunches=punches.ToArray();
		}

		public PunchStep[] Punches => mPunches;

		int _Hits;
		/// <summary>
		/// The sum is cached, but a total of zero counts as not yet computed and is summed again.
		/// </summary>
		public override int HitCount => _Hits>0 ? _Hits : (_Hits=Punches.Sum(a => a.HitCount));

		public override IEnumerable<RawHit> RawHits => Punches.SelectMany(a => a.RawHits);

		protected override void RecomputeShape() {
		}

		public override Point2 Start => Punches[0].Start;
		public override Point2 End => Punches.Final().End;
	}
}
