/*
 * Wraps a Flux.IOSettings in Q so API callers can read and set import and export options; most
 * properties forward straight to Q, and enums are cast by integer value. Layer names live in
 * Q.LayerUses as name and use pairs. The Aux and Mark name properties each filter that one list by
 * use on read and rewrite it through SetLayerNames on write. The two lists therefore share
 * storage, and setting one never disturbs entries of the other use.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux.API {
	public class IOSettings {
		internal readonly Flux.IOSettings Q;

		/// <summary>
		/// Each read builds a new array, so editing the result has no effect. Names appear in
		/// LayerUses order, and duplicates are kept.
		/// </summary>
		public string[] AuxilaryLayerNames {
			get {
				return Q.LayerUses.Where((LayerUse a) => a.Use == Flux.Layer2.EUse.Aux).Select((LayerUse a) => a.Name)
					.ToArray();
			}
			set {
				SetLayerNames(value, Flux.Layer2.EUse.Aux);
			}
		}

		public string[] MarkLayerNames {
			get {
				return Q.LayerUses.Where((LayerUse a) => a.Use == Flux.Layer2.EUse.Mark).Select((LayerUse a) => a.Name)
					.ToArray();
			}
			set {
				SetLayerNames(value, Flux.Layer2.EUse.Mark);
			}
		}

		public bool DarkenColors {
			get {
				return Q.DarkenColors;
			}
			set {
				Q.DarkenColors = value;
			}
		}

		public bool DeleteOverlaps {
			get {
				return Q.DeleteOverlaps;
			}
			set {
				Q.DeleteOverlaps = value;
			}
		}

		public bool DXFInteriorAngle {
			get {
				return Q.DXFInteriorAngle;
			}
			set {
				Q.DXFInteriorAngle = value;
			}
		}

		/// <summary>
		/// The cast keeps the integer value, so any number is passed through even if no member
		/// matches it.
		/// </summary>
		public EUnit DXFUnit {
			get {
				return (Flux.API.EUnit)Q.DXFUnit;
			}
			set {
				Q.DXFUnit = (Flux.EUnit)value;
			}
		}

		public bool DXFWhiteToBlack {
			get {
				return Q.DXFWhiteToBlack;
			}
			set {
				Q.DXFWhiteToBlack = value;
			}
		}

		public bool ExplodeBlock2D {
			get {
				return Q.ExplodeBlock2D;
			}
			set {
				Q.ExplodeBlock2D = value;
			}
		}

		public float FitArcOrLineThreshold {
			get {
				return Q.FitArcOrLineThreshold;
			}
			set {
				Q.FitArcOrLineThreshold = value;
			}
		}

		public bool IGESviaHOOPS {
			get {
				return Q.IGESviaHOOPS;
			}
			set {
				Q.IGESviaHOOPS = value;
			}
		}

		public bool IgnoreLayers {
			get {
				return Q.IgnoreLayers;
			}
			set {
				Q.IgnoreLayers = value;
			}
		}

		public float MaxThickness {
			get {
				return Q.MaxThickness;
			}
			set {
				Q.MaxThickness = value;
			}
		}

		public bool OpenPDGinMCAM {
			get {
				return Q.OpenPDGinMCAM;
			}
			set {
				Q.OpenPDGinMCAM = value;
			}
		}

		public bool OutBendinfo {
			get {
				return Q.OutBendinfo;
			}
			set {
				Q.OutBendinfo = value;
			}
		}

		public bool OutBlackToGray {
			get {
				return Q.OutBlackToGray;
			}
			set {
				Q.OutBlackToGray = value;
			}
		}

		public bool OutNoPolyline {
			get {
				return Q.OutNoPolyline;
			}
			set {
				Q.OutNoPolyline = value;
			}
		}

		public bool OutStarmatikDXF {
			get {
				return Q.OutStarmatikDXF;
			}
			set {
				Q.OutStarmatikDXF = value;
			}
		}

		public bool RemoveNarrowSlits {
			get {
				return Q.RemoveNarrowSlits;
			}
			set {
				Q.RemoveNarrowSlits = value;
			}
		}

		public bool SkipNoBending {
			get {
				return Q.SkipNoBending;
			}
			set {
				Q.SkipNoBending = value;
			}
		}

		public ESplineConvert SplineConvert {
			get {
				return (Flux.API.ESplineConvert)Q.SplineConvert;
			}
			set {
				Q.SplineConvert = (Flux.Sheaf.ESplineConvert)value;
			}
		}

		public float SplineConvertDeviation {
			get {
				return Q.SplineConvertDeviation;
			}
			set {
				Q.SplineConvertDeviation = value;
			}
		}

		public float SplineConvertPitch {
			get {
				return Q.SplineConvertPitch;
			}
			set {
				Q.SplineConvertPitch = value;
			}
		}

		public float StitchThreshold {
			get {
				return Q.StitchThreshold;
			}
			set {
				Q.StitchThreshold = value;
			}
		}

		public string TeighaPath {
			get {
				return Q.TeighaPath;
			}
			set {
				Q.TeighaPath = value;
			}
		}

		/// <summary>
		/// Works on a copy of LayerUses and assigns it back only at the end, so a null names array
		/// throws before Q changes. Every entry of the given use is replaced and entries of other
		/// uses are kept. For example, Aux A and Mark B with Mark set to C, D gives Aux A, Mark C
		/// and Mark D, with the new entries appended after the survivors.
		/// </summary>
		private void SetLayerNames(string[] names, Flux.Layer2.EUse use) {
			List<LayerUse> list = Q.LayerUses.ToList();
			list.RemoveIf((LayerUse a) => a.Use == use);
			list.AddRange(names.Select((string n) => new LayerUse {
				Name = n,
				Use = use
			}));
			Q.LayerUses = list.ToArray();
		}

		protected internal IOSettings(Flux.IOSettings q) {
			Q = q;
		}

		/// <summary>
		/// Maps null to null. Equals and GetHashCode defer to Q, so separate wrappers of one
		/// settings object are equal.
		/// </summary>
		internal static IOSettings Wrap(Flux.IOSettings q) {
			if (q == null) {
				return null;
			}
			return new IOSettings(q);
		}

		public override string ToString() {
			return Q.ToString();
		}

		public override int GetHashCode() {
			return Q.GetHashCode();
		}

		public override bool Equals(object obj) {
			IOSettings iOSettings = obj as IOSettings;
			if (iOSettings != null) {
				return iOSettings.Q.Equals(Q);
			}
			return false;
		}
	}
}
