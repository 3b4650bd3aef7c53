/*
 * Wraps an internal bend-aid definition so API callers can read its kind, motion limits, die
 * ranges, table bounds and payload without touching the internal type. Instances are created
 * through Wrap, which maps null to null. Every property reads through to the wrapped object on
 * each access.
 */
using System;
using Flux;
using Flux.API;


namespace Flux.API {
	public class BendAidDef {
		public enum EKind {
			/// <summary>
			/// The Kind getter casts the internal value by number, so each member's position here
			/// decides which internal kind it maps to.
			/// </summary>
			NIL = 0, B23_5085, B23_5170, B23_5320, TB8000_1500, TB8000_3000, TB8000_3000NT, TB8000_1000_B36, TB8000_3000N_B36, TB8000_2000N_B36, TB8000_2000NT, _Last
		}

		public EKind Kind {
			get { return (Flux.API.BendAidDef.EKind)Q.Kind; }
		}
		
		readonly internal Flux.BendAidDef Q;

		protected internal BendAidDef(Flux.BendAidDef q) {
			Q = q;
		}

		internal static BendAidDef Wrap(Flux.BendAidDef q) {
			// Returns null for a null definition, so callers such as BendMachine.BendAids can wrap
			// arrays that contain missing entries.
			return (q == null)? null : new BendAidDef(q);
		}

		public override string ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		/// <summary>
		/// Equality and hashing both defer to the wrapped object, so two wrappers made from the
		/// same definition compare equal.
		/// </summary>
		public override bool Equals(object obj) { return obj is BendAidDef m && m.Q.Equals(Q); }
		
		public bool AdvancedControl {
			get { return Q.AdvancedControl; }
		}

		public bool CanChangeForwardSpeed {
			get { return Q.CanChangeForwardSpeed; }
		}
		
		public bool CanStopAtReturn {
			get { return Q.CanStopAtReturn; }
		}
		
		public DRange DieHeight {
			// A new DRange is built on each read, so changing the returned value leaves the
			// definition unchanged.
			get { return new DRange(Q.DieHeight); }
		}

		public DRange DieV {
			get { return new DRange(Q.DieV); }
		}
		
		public float MaxAngle {
			get { return Q.MaxAngle; }
		}
		
		public float Payload {
			get { return Q.Payload; }
		}
		
		public float Speed {
			get { return Q.Speed; }
		}

		public Bound2 Table {
			get { return new Bound2(Q.Table); }
		}

		public DRange XExtent {
			get { return new DRange(Q.XExtent); }
		}
		
		public Mechanism LoadMech(int index, double dz) {
			return Mechanism.Wrap(Q.LoadMech(index, dz));
		}
	}
}
