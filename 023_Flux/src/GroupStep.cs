/*
 * Combines a list of cut atoms into one step. Bounds are unioned, distance is the minimum over the
 * atoms, and start and end come from the first and last atom.
 */
using System.Collections.Generic;
using System.Linq;
using static System.Math;

namespace Flux
{
	/// <summary>
	/// Steps are immutable once created.  Atoms should be in order constructed
	/// in alternating positive and negative pairs
	/// </summary>
	public class GroupStep : CutStep {
		public readonly List<CutAtom> Atoms;

		/// <summary>
		/// Entity and config come from the last atom, so an empty list throws.
		/// </summary>
		public GroupStep(List<CutAtom> atoms) : base(atoms[atoms.Count - 1].Step.Entity, atoms[atoms.Count - 1].Step.Config) {
			Atoms = atoms;
		}

		/// <summary>
		/// For filtering/copying
		/// </summary>
		GroupStep() { }

		public override void AccumulateEst(EstAccumulator eacc) {
		}

		public override Bound2 Bound {
			get { return Atoms.Select(a => a.Bound).Aggregate((a, x) => { a.Union(x); return a; }); }
		}

		public override void Dirty() {

		}

		public override double DistTo(Point2 pt) {
			// The point is mapped into each atom's step frame with that atom's inverse transform
			// before measuring.
			return Atoms.Select(a => a.Step.DistTo(pt * a.InvXfm)).Min();
		}

		public override Point2 End {
			get { var a = Atoms; return a[a.Count - 1].End; }
		}		

		public override Bound2 GetBound(Matrix2 xfm) {
			return Atoms.Select(a => a.Step.GetBound(a.Xfm * xfm)).Aggregate((a, x) => { a.Union(x); return a; });
		}		
		
		public override Bound2 HeadBound {
			get { return Bound; }
		}

		public override Point2 Start {
			get { return Atoms[0].Start; }
		}
	}
}
