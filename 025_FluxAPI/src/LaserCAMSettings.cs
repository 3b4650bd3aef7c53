/*
 * Wraps a Flux.LaserCAMSettings in Q and forwards laser CAM options, such as approach, escape,
 * corner, pierce and vaporize settings, between API callers and Q. Enum values are cast by their
 * integer value, and DRange and approach type values are converted on each access. Sequence
 * returns a new LaserSeqSettings wrapper on every read. No value is checked or stored here, so
 * every limit and any relation between settings is left to Q.
 */
using System.Linq;

namespace Flux.API {
	public class LaserCAMSettings {
		internal readonly Flux.LaserCAMSettings Q;

		/// <summary>
		/// Read only. Lists the text expressions of marking rules that are not disabled, in rule
		/// order, as a new array on each read; a rule list with every rule disabled gives an empty
		/// array.
		/// </summary>
		public string[] LaserMarkingExpressions {
			get {
				return Q.MarkingRules.Where((TextMarkRule x) => !x.Disabled).Select((TextMarkRule x) => x.TextExp)
					.ToArray();
			}
		}

		/// <summary>
		/// Angles, lengths and radii in this class go to Q unchanged, including negative or NaN
		/// floats.
		/// </summary>
		public float AppAngle {
			get {
				return Q.AppAngle;
			}
			set {
				Q.AppAngle = value;
			}
		}

		public float AppLength {
			get {
				return Q.AppLength;
			}
			set {
				Q.AppLength = value;
			}
		}

		public float AppRadius {
			get {
				return Q.AppRadius;
			}
			set {
				Q.AppRadius = value;
			}
		}

		public bool ApproachOverCenter {
			get {
				return Q.ApproachOverCenter;
			}
			set {
				Q.ApproachOverCenter = value;
			}
		}

		/// <summary>
		/// Converts element by element in both directions and builds a new array each time, so the
		/// returned array is a copy. A null array makes the setter throw inside Select before Q is
		/// assigned.
		/// </summary>
		public EAppType[] ApproachTypes {
			get {
				return Q.ApproachTypes.Select((Sheaf.EAppType a) => (EAppType)a).ToArray();
			}
			set {
				Q.ApproachTypes = value.Select((EAppType a) => (Sheaf.EAppType)a).ToArray();
			}
		}

		public bool BackCutOpenPlines {
			get {
				return Q.BackCutOpenPlines;
			}
			set {
				Q.BackCutOpenPlines = value;
			}
		}

		/// <summary>
		/// As with every enum property here, the cast keeps the integer value, so a value outside
		/// the target enum passes through without an error.
		/// </summary>
		public EChooseCCBy ChooseCCBy {
			get {
				return (Flux.API.EChooseCCBy)Q.ChooseCCBy;
			}
			set {
				Q.ChooseCCBy = (Flux.Sheaf.EChooseCCBy)value;
			}
		}

		public ECornerDetours CornerDetours {
			get {
				return (Flux.API.ECornerDetours)Q.CornerDetours;
			}
			set {
				Q.CornerDetours = (Flux.Sheaf.ECornerDetours)value;
			}
		}

		public bool CornerDwell {
			get {
				return Q.CornerDwell;
			}
			set {
				Q.CornerDwell = value;
			}
		}

		public float CornerDwellTime {
			get {
				return Q.CornerDwellTime;
			}
			set {
				Q.CornerDwellTime = value;
			}
		}

		/// <summary>
		/// Each get wraps Q's range in a new DRange, and the setter stores value.Q.
		/// CornerRoundingRadius and PieStrategyRange follow the same pattern.
		/// </summary>
		public DRange CornerLoopingRadius {
			get {
				return new DRange(Q.CornerLoopingRadius);
			}
			set {
				Q.CornerLoopingRadius = value.Q;
			}
		}

		public DRange CornerRoundingRadius {
			get {
				return new DRange(Q.CornerRoundingRadius);
			}
			set {
				Q.CornerRoundingRadius = value.Q;
			}
		}

		public float CornerRoundingTolerance {
			get {
				return Q.CornerRoundingTolerance;
			}
			set {
				Q.CornerRoundingTolerance = value;
			}
		}

		public bool DwellAfterApproach {
			get {
				return Q.DwellAfterApproach;
			}
			set {
				Q.DwellAfterApproach = value;
			}
		}

		public float EscAngle {
			get {
				return Q.EscAngle;
			}
			set {
				Q.EscAngle = value;
			}
		}

		public bool EscapeOn {
			get {
				return Q.EscapeOn;
			}
			set {
				Q.EscapeOn = value;
			}
		}

		public float EscLength {
			get {
				return Q.EscLength;
			}
			set {
				Q.EscLength = value;
			}
		}

		public float EscRadius {
			get {
				return Q.EscRadius;
			}
			set {
				Q.EscRadius = value;
			}
		}

		public bool InnerCCW {
			get {
				return Q.InnerCCW;
			}
			set {
				Q.InnerCCW = value;
			}
		}

		public bool MarkFormingFootprint {
			get {
				return Q.MarkFormingFootprint;
			}
			set {
				Q.MarkFormingFootprint = value;
			}
		}

		public float MaxLoopingExtension {
			get {
				return Q.MaxLoopingExtension;
			}
			set {
				Q.MaxLoopingExtension = value;
			}
		}

		public float MinDistFromAppBaseToCorner {
			get {
				return Q.MinDistFromAppBaseToCorner;
			}
			set {
				Q.MinDistFromAppBaseToCorner = value;
			}
		}

		public float NoCornerProcAngle {
			get {
				return Q.NoCornerProcAngle;
			}
			set {
				Q.NoCornerProcAngle = value;
			}
		}

		public float NoPierceZone {
			get {
				return Q.NoPierceZone;
			}
			set {
				Q.NoPierceZone = value;
			}
		}

		public EPierce OpenContourPierce {
			get {
				return (Flux.API.EPierce)Q.OpenContourPierce;
			}
			set {
				Q.OpenContourPierce = (Flux.EPierce)value;
			}
		}

		public EOpenPlineProcess OpenPlineProcess {
			get {
				return (Flux.API.EOpenPlineProcess)Q.OpenPlineProcess;
			}
			set {
				Q.OpenPlineProcess = (Flux.Sheaf.EOpenPlineProcess)value;
			}
		}

		public bool OuterCCW {
			get {
				return Q.OuterCCW;
			}
			set {
				Q.OuterCCW = value;
			}
		}

		public float PieLength {
			get {
				return Q.PieLength;
			}
			set {
				Q.PieLength = value;
			}
		}

		public float PieRampDownLength {
			get {
				return Q.PieRampDownLength;
			}
			set {
				Q.PieRampDownLength = value;
			}
		}

		/// <summary>
		/// Pierce and OpenContourPierce both map to Flux.EPierce but are kept as separate values in
		/// Q.
		/// </summary>
		public EPierce Pierce {
			get {
				return (Flux.API.EPierce)Q.Pierce;
			}
			set {
				Q.Pierce = (Flux.EPierce)value;
			}
		}

		public DRange PieStrategyRange {
			get {
				return new DRange(Q.PieStrategyRange);
			}
			set {
				Q.PieStrategyRange = value.Q;
			}
		}

		public float PieWaitTime {
			get {
				return Q.PieWaitTime;
			}
			set {
				Q.PieWaitTime = value;
			}
		}

		public float PreCutLength {
			get {
				return Q.PreCutLength;
			}
			set {
				Q.PreCutLength = value;
			}
		}

		public float ReducedApp {
			get {
				return Q.ReducedApp;
			}
			set {
				Q.ReducedApp = value;
			}
		}

		public float ScrapGridAppLength {
			get {
				return Q.ScrapGridAppLength;
			}
			set {
				Q.ScrapGridAppLength = value;
			}
		}

		public float ScrapGridSize {
			get {
				return Q.ScrapGridSize;
			}
			set {
				Q.ScrapGridSize = value;
			}
		}

		/// <summary>
		/// A new wrapper is made on each read, so compare results with Equals rather than by
		/// reference.
		/// </summary>
		public LaserSeqSettings Sequence => LaserSeqSettings.Wrap(Q.Sequence);

		public bool SlowerCCForConstrainedApproach {
			get {
				return Q.SlowerCCForConstrainedApproach;
			}
			set {
				Q.SlowerCCForConstrainedApproach = value;
			}
		}

		public float StitchCutDist {
			get {
				return Q.StitchCutDist;
			}
			set {
				Q.StitchCutDist = value;
			}
		}

		public bool UsePieStrategy {
			get {
				return Q.UsePieStrategy;
			}
			set {
				Q.UsePieStrategy = value;
			}
		}

		public bool UseTIOWhenNoIslands {
			get {
				return Q.UseTIOWhenNoIslands;
			}
			set {
				Q.UseTIOWhenNoIslands = value;
			}
		}

		public EVaporization Vaporize {
			get {
				return (Flux.API.EVaporization)Q.Vaporize;
			}
			set {
				Q.Vaporize = (Flux.Sheaf.EVaporization)value;
			}
		}

		public bool VaporizeMarking {
			get {
				return Q.VaporizeMarking;
			}
			set {
				Q.VaporizeMarking = value;
			}
		}

		public float VaporizePtRadius {
			get {
				return Q.VaporizePtRadius;
			}
			set {
				Q.VaporizePtRadius = value;
			}
		}

		protected internal LaserCAMSettings(Flux.LaserCAMSettings q) {
			Q = q;
		}

		/// <summary>
		/// Maps null to null, which lets CutCAMSettings.Laser yield null when its Q has no laser
		/// settings; the constructor performs no such check.
		/// </summary>
		internal static LaserCAMSettings Wrap(Flux.LaserCAMSettings q) {
			if (q == null) {
				return null;
			}
			return new LaserCAMSettings(q);
		}

		public override string ToString() {
			return Q.ToString();
		}

		public override int GetHashCode() {
			return Q.GetHashCode();
		}

		/// <summary>
		/// Equality and hash follow Q, so wrappers made at different times for the same settings
		/// compare equal.
		/// </summary>
		public override bool Equals(object obj) {
			LaserCAMSettings laserCAMSettings = obj as LaserCAMSettings;
			if (laserCAMSettings != null) {
				return laserCAMSettings.Q.Equals(Q);
			}
			return false;
		}
	}
}
