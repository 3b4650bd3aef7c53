/*
 * Models a bending die: its V width, angle, radius and profile, plus derived measures computed on
 * demand. Each derived measure caches its result in a private field on first read. The field is
 * marked unset by a sentinel (zero, -1 or NaN), so later changes to VWidth, Angle, Radius or
 * TBSAngle do not refresh it. VWidth is stored in the convention named by VWidthType, and the
 * conversion properties translate it through Geo into tangent, base and sharp widths. The TBS
 * variants use TBSAngle in place of Angle.
 */
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

namespace Flux
{
	public class BDie : BTool
	{
		public float Angle;
		/// <summary>A die that comes with gauging pieces.</summary>
		public bool IsGauge => CatalogSet?.Any(a => a.Kind == EPiece.Gauging) == true;
		BDie _twin;
		public float VWidth;
		float _vDepth;
		double _WidthAtTop;
		[AuIgnoreDefault] public float YShift;
		[AuIgnoreDefault] public float Radius;
		[AuIgnoreDefault] public float HemBlockMountPos;
		[AuIgnoreDefault] public string CustomHolder;
		public EVWidthType VWidthType;
        [AuDefault(float.NaN)] public float TBSAngle = float.NaN;
        [AuIgnoreDefault] double _safetyHalfWidth = -1;
		[AuIgnoreDefault] double _vWidthTangent = double.NaN;
		[AuIgnoreDefault] double _tbsVWidthTangent = double.NaN;
		[AuIgnoreDefault] double _vWidthBase = double.NaN;
		[AuIgnoreDefault] double _vWidthSharp = double.NaN;
		[AuIgnoreDefault] double _tbsVWidthSharp = double.NaN;

        [Pure] public override EKind Kind => EKind.Die;
		/// <summary>Returns another BDie in the same Owner that satisfies IsDoubleDie</summary>
		public BDie Twin => IsDoubleVDie && _twin == null ? _twin = Owner.Tools.OfType<BDie>().FirstOrDefault(a => a.IsDoubleVDie && a.OrderNo == OrderNo && a != this) : _twin;
        /// <summary>The depth of the V where the height is measured to (ie. measured to tip of V)</summary>
        public float VDepth
		{
			get
			{
                // Zero marks the value as not yet computed, so a true depth of zero is recomputed
                // on every read.
                if (_vDepth.IsZero())
                {
                    int n = IsSpringHemDie ? 1 : 0;
                    // Profile 1 is used for spring hem dies and profile 0 otherwise. The profile
                    // is cut with a vertical line at X = 0, and the highest crossing is the V tip.
                    var max = Shape[n].GetIntersections(Point2.Zero, Geo.P2(0, 100), true).Max(a => a.Item1.Y);
                    _vDepth = (float)(Height - max);
                }
                return _vDepth;
			}
		}
		public double WidthAtTop
		{
			get
			{
				if (_WidthAtTop.IsZero())
				{
                    int n = IsSpringHemDie ? 1 : 0;
					var shape = Shape[n];
					// Joins the X spans of all horizontal segments lying at Height into one range,
					// which is the flat top of the die.
					var line = new DRange(shape.Segs.Where(a => a.A.Y.EQ(Height) && a.Horizontal).Select(a => new DRange(a.A.X, a.B.X)));
					// Without such segments the width of the whole shape bound is used instead.
					_WidthAtTop = line.IsEmpty || line.Length.IsZero() ? new Bound2(Shape).Width : line.Length;
				}
				return _WidthAtTop;
			}
		}
		public override string ToString() => "Die:" + Name;
		/// <summary>
		/// Tolerances are 1 in V width and 3 in angle, widened to 2.1 and 6.1 when looseMatch is
		/// set; the special flavor must match exactly.
		/// </summary>
		public bool Equivalent(BDie other, bool looseMatch = false) =>
			VWidth.EQ(other.VWidth, looseMatch ? 2.1 : 1) && Angle.EQ(other.Angle, looseMatch ? 6.1 : 3) && SplFlavor == other.SplFlavor;
        /// <summary>
        /// The largest absolute X among segment start points in the upper half of the die, cached
        /// with -1 as the unset marker.
        /// </summary>
        public double SafetyHalfWidth => _safetyHalfWidth.EQ(-1) ? _safetyHalfWidth =
			Shape.SelectMany(a => a.Segs).Select(a => a.A).Where(a => a.Y > Height / 2).MaxOrDefault(pt => Math.Abs(pt.X)) : _safetyHalfWidth;
		
		public Point2 ShoulderCenter
		{
			get
			{
				if (IsWingDie)
					return Geo.P2(-SplParams[0], SplParams[1] - Height);
                // Offsets the shoulder centre outward from the V edge by the given width
                // convention. For Sharp with Angle 90 and Radius 2: tan(67.5°) ≈ 2.414, so x ≈
                // 0.828. For Base: 2 · cos(45°) ≈ 1.414. Tangent and CDW add nothing.
                double x = VWidthType switch
                {
                    EVWidthType.Sharp => Radius / Math.Tan(FloatExtensions.D2R(90f + Angle / 2f) / 2.0),
                    EVWidthType.Base => Radius * Math.Cos(FloatExtensions.D2R(Angle / 2f)),
                    _ => 0.0,
                };
                return new Point2(-VWidth / 2.0 - x, -Radius);
			}
		}
		public enum EVWidthType
		{
			Sharp,
			Tangent,
			Base,
			CDW,
		}
		public double VWidthTangent
		{
			get
			{
				if (_vWidthTangent.IsNaN()) _vWidthTangent = VWidthType switch
				{
					EVWidthType.Sharp => Geo.ConvertVSharpToVTangent(VWidth, Angle, Radius),
					EVWidthType.Base => Geo.ConvertVBaseToVTangent(VWidth, Angle, Radius),
					_ => VWidth,
				};
				return _vWidthTangent;
			}
		}
		public double TBSVWidthTangent
		{
			get
			{
				if (_tbsVWidthTangent.IsNaN()) _tbsVWidthTangent = VWidthType switch
				{
					EVWidthType.Sharp => Geo.ConvertVSharpToVTangent(VWidth, TBSAngle, Radius),
					EVWidthType.Base => Geo.ConvertVBaseToVTangent(VWidth, TBSAngle, Radius),
					_ => VWidth,
				};
				return _tbsVWidthTangent;
			}
		}
		public double VWidthBase
		{
			get
			{
				if (_vWidthBase.IsNaN()) _vWidthBase = VWidthType switch
				{
					EVWidthType.Sharp => _vWidthBase = Geo.ConvertVSharpToVBase(VWidth, Angle, Radius),
					EVWidthType.Tangent => _vWidthBase = Geo.ConvertVTangentToVBase(VWidth, Angle, Radius),
					_ => VWidth,
				};
				return _vWidthBase;
            }
		}
		public double VWidthSharp
        {
			get
			{
				// Tangent and Base widths are both routed through VWidthTangent, so a Base width
				// is first converted to tangent form.
				if (_vWidthSharp.IsNaN()) _vWidthSharp = VWidthType switch
				{
					EVWidthType.Tangent => Geo.GetVWidthSharp(VWidthTangent, Angle, Radius),
					EVWidthType.Base => Geo.GetVWidthSharp(VWidthTangent, Angle, Radius),
					_ => VWidth,
				};
				return _vWidthSharp;
			}
        }
        public double TBSVWidthSharp
        {
            get
            {
                if (_tbsVWidthSharp.IsNaN()) _tbsVWidthSharp = VWidthType switch
                {
                    EVWidthType.Tangent => Geo.GetVWidthSharp(TBSVWidthTangent, TBSAngle, Radius),
                    EVWidthType.Base => Geo.GetVWidthSharp(TBSVWidthTangent, TBSAngle, Radius),
                    _ => VWidth,
                };
                return _tbsVWidthSharp;
            }
        }
    }
}
