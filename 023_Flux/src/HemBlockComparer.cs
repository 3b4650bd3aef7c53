using System;
using System.Collections.Generic;

namespace Flux
{
	/// <summary>
	/// Sorts HemBlock punches by front-to-back position, then by half width, then by name.
	/// </summary>
	internal class HemBlockComparer : IComparer<BDie> {		
		public HemBlockComparer(BendTech tech) {
            mTech = tech;
        }
        private BendTech mTech;

        public int Compare(BDie x, BDie y) {
			double diff = x.SplParams[0] - y.SplParams[0];
			// IsZero treats nearly equal positions as a tie, so those punches fall through to the
			// half-width test.
			if (!diff.IsZero()) { // descending order
                int sgn = Math.Sign(diff);
                // With Rear hem position the sign is flipped, which reverses the position order.
                int result = mTech.Settings.HemPosition == Sheaf.EHemPosition.Rear ? -sgn : sgn;
				
				return result;
			}
			diff = x.SafetyHalfWidth - y.SafetyHalfWidth;
			if (!diff.IsZero()) {
				return Math.Sign(diff);
			}
			// Names are the final tie-breaker, and x.Name must not be null.
			return x.Name.CompareTo(y.Name);
		}
	}
}
