/*
 * Exposes cut CAM settings to API callers by wrapping a Flux.CutCAMSettings in Q and forwarding
 * each property read and write to it. Enum values are converted by cast, and nested values are
 * converted into their API wrapper types. Nothing is cached: each get of FinishRules,
 * ShearedSheetMargins, Laser, Layout or View builds a fresh wrapper or array. Equality and hashing
 * are therefore delegated to Q, so two wrappers of the same object compare equal.
 */
using System.Linq;

namespace Flux.API {
	public class CutCAMSettings {
		internal readonly Flux.CutCAMSettings Q;

		/// <summary>
		/// Each get returns a newly built array, so replacing an element in it leaves Q unchanged;
		/// assign a whole array to change the rules. A null array makes the setter's Select throw
		/// before Q is touched.
		/// </summary>
		public FinishRule[] FinishRules {
			get {
				return Q.FinishRules.Select((Flux.FinishRule a) => new FinishRule(a)).ToArray();
			}
			set {
				Q.FinishRules = value.Select((FinishRule a) => a.Q).ToArray();
			}
		}

		protected internal CutCAMSettings(Flux.CutCAMSettings q) {
			Q = q;
		}

		/// <summary>
		/// Maps null to null so callers can wrap optional settings without their own check; the
		/// constructor itself does not test for null.
		/// </summary>
		internal static CutCAMSettings Wrap(Flux.CutCAMSettings q) {
			if (q == null) {
				return null;
			}
			return new CutCAMSettings(q);
		}

		public override string ToString() {
			return Q.ToString();
		}

		public override int GetHashCode() {
			return Q.GetHashCode();
		}

		public override bool Equals(object obj) {
			CutCAMSettings cutCAMSettings = obj as CutCAMSettings;
			if (cutCAMSettings != null) {
				return cutCAMSettings.Q.Equals(Q);
			}
			return false;
		}

		public float DistFromBendEnd {
			get {
				return Q.DistFromBendEnd;
			}
			set {
				Q.DistFromBendEnd = value;
			}
		}

		/// <summary>
		/// The casts keep the integer value, so a number with no matching member passes through
		/// unchanged in either direction.
		/// </summary>
		public EBeltSortDir ElemSortDirection {
			get {
				return (Flux.API.EBeltSortDir)Q.ElemSortDirection;
			}
			set {
				Q.ElemSortDirection = (Flux.Sheaf.EBeltSortDir)value;
			}
		}

		public ECorner ElemSortStart {
			get {
				return (Flux.API.ECorner)Q.ElemSortStart;
			}
			set {
				Q.ElemSortStart = (Flux.ECorner)value;
			}
		}

		public LaserCAMSettings Laser => LaserCAMSettings.Wrap(Q.Laser);

		public LayoutSettings Layout => LayoutSettings.Wrap(Q.Layout);

		public float MaxDipIntoSlats {
			get {
				return Q.MaxDipIntoSlats;
			}
			set {
				Q.MaxDipIntoSlats = value;
			}
		}

		public short MaxMicrojoints {
			get {
				return Q.MaxMicrojoints;
			}
			set {
				Q.MaxMicrojoints = value;
			}
		}

		public EMicrojointType MicrojointType {
			get {
				return (Flux.API.EMicrojointType)Q.MicrojointType;
			}
			set {
				Q.MicrojointType = (Flux.Sheaf.EMicrojointType)value;
			}
		}

		public int NanoJointStability {
			get {
				return Q.NanoJointStability;
			}
			set {
				Q.NanoJointStability = value;
			}
		}

		public Margin2 ShearedSheetMargins {
			get {
				return new Margin2(Q.ShearedSheetMargins);
			}
			set {
				Q.ShearedSheetMargins = value.Q;
			}
		}

		public float SliceMeasureDist {
			get {
				return Q.SliceMeasureDist;
			}
			set {
				Q.SliceMeasureDist = value;
			}
		}

		public float SliceOvertravel {
			get {
				return Q.SliceOvertravel;
			}
			set {
				Q.SliceOvertravel = value;
			}
		}

		public LayoutViewSettings View => LayoutViewSettings.Wrap(Q.View);

		public float WirejointWidth {
			get {
				return Q.WirejointWidth;
			}
			set {
				Q.WirejointWidth = value;
			}
		}
	}
}
