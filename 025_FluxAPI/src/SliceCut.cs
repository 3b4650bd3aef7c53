/*
 * Adds slice-specific settings to a LaserPathCut wrapper. MeasureDistance, OvertravelDistance, the
 * two joint gaps and AppLength all read and write through a Flux.SkeletonSettings built from Q4,
 * while Line and Pierce go to Q4 directly.
 */
namespace Flux.API {
	public class SliceCut : LaserPathCut {
		private Flux.SkeletonSettings _skettings;

		internal readonly Flux.SliceCut Q4;

		public float MeasureDistance {
			get {
				return Settings.SliceMeasureDist;
			}
			set {
				Settings.SliceMeasureDist = value;
			}
		}

		public float OvertravelDistance {
			get {
				return Settings.SliceOvertravel;
			}
			set {
				Settings.SliceOvertravel = value;
			}
		}

		/// <summary>
		/// Builds a new SliceLine around Q4.Owner on each read.
		/// </summary>
		public SliceLine Line => new SliceLine(Q4.Owner);

		public float WJointGapAtSheetEdge {
			get {
				return Settings.SliceJointGapSheet;
			}
			set {
				Settings.SliceJointGapSheet = value;
			}
		}

		public float WJointGapAtPart {
			get {
				return Settings.SliceJointGapPart;
			}
			set {
				Settings.SliceJointGapPart = value;
			}
		}

		public float AppLength {
			get {
				return Settings.SlicePierceDistFromPart;
			}
			set {
				Settings.SlicePierceDistFromPart = value;
			}
		}

		/// <summary>
		/// Created on first use and then cached in _skettings, so each SliceCut wrapper builds at
		/// most one SkeletonSettings; separate wrappers of the same cut each build their own.
		/// </summary>
		private Flux.SkeletonSettings Settings => _skettings ?? (_skettings = new Flux.SkeletonSettings(Q4));

		protected internal SliceCut(Flux.SliceCut q)
			: base(q) {
			Q4 = q;
		}

		internal static SliceCut Wrap(Flux.SliceCut q) {
			if (q == null) {
				return null;
			}
			return new SliceCut(q);
		}

		public override string ToString() {
			return Q4.ToString();
		}

		public override int GetHashCode() {
			return Q4.GetHashCode();
		}

		public override bool Equals(object obj) {
			SliceCut sliceCut = obj as SliceCut;
			if (sliceCut != null) {
				return sliceCut.Q.Equals(Q);
			}
			return false;
		}

		public EPierce Pierce {
			get {
				return (EPierce)Q4.Pierce;
			}
			set {
				Q4.Pierce = (Flux.EPierce)value;
			}
		}
	}
}
