/*
 * Models a punch step with one hit at a fixed point that is both its start and end; it cannot be
 * flipped, and RecomputeShape adds no outline.
 */
using System.Collections.Generic;

namespace Flux {
	public class SinglePunch: PunchStep {
		Point2 mpt;

		public SinglePunch(Entity2 ent, CutConfig config, PTool tool, double angle, Point2 pt):base(ent, config, tool, angle) {
			mpt = pt;
		}

		public override Point2 Start => mpt;
		public override Point2 End => mpt;
		public override int HitCount => 1;

		public override IEnumerable<RawHit> RawHits => _pu();
		IEnumerable<RawHit> _pu() {
			yield return new RawHit(mpt, ToolAngle);
		}
		public override bool Flip(bool really) => false;
		protected override void RecomputeShape() { }
	}
}
