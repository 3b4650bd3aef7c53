/*
 * Exposes a machine's bend calculator to API callers by forwarding each call to the internal
 * IBendCalc it was built with. BendMachine.BendCalc creates a fresh instance on each read. Enum
 * arguments are cast by value to the internal EBendKind.
 */
using System;
using Flux;
using Flux.API;


namespace Flux.API {
	public class BendCalc {
		private readonly IBendCalc Q;
		
		internal BendCalc(IBendCalc q) {
			Q = q;
		}
		
		public double GetBendRadiusFactor(double thickness, double interiorAngle) {
			return Q.GetBendRadiusFactor(thickness, interiorAngle);
		}

		[Obsolete("Use overload with parameter 'Material' instead of 'Part'")]
		public BendStaples GetBendStaples(Part part, double thickness, double bendLen, double bendAngle, double punchR, double punchA, double dieV, double dieR, double dieA, EBendKind kind) {
			// Pulls the material, material name and part guid out of the part and then makes the
			// same internal call as the Material overload, so both overloads give the same staples
			// for the same part data.
			return new BendStaples(Q.GetBendStaples(part.Q.Info.Material, part.Info.MatlName, part.Info.Guid, thickness, bendLen, bendAngle, punchR, punchA, dieV, dieR, dieA, (Flux.EBendKind)kind));
		}
		
		public BendStaples GetBendStaples(Material material, string matlName, Guid partGuid, double thickness, double bendLen, double bendAngle, double punchR, double punchA, double dieV, double dieR, double dieA, EBendKind kind) {
			return new BendStaples(Q.GetBendStaples(material.Q, matlName, partGuid, thickness, bendLen, bendAngle, punchR, punchA, dieV, dieR, dieA, (Flux.EBendKind)kind));
		}
		
		public void GetDieVRange(double thickness, out int min, out int max) {
			Q.GetDieVRange(thickness, out min, out max);
		}
		
		public double SuggestDieWidth(double thickness, double radius, double interiorAngle) {
			return Q.SuggestDieWidth(thickness, radius, interiorAngle);
		}
		
		public double SuggestPunchRadius(double thickness) {
			return Q.SuggestPunchRadius(thickness);
		}
	}
}
