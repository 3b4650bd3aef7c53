/*
 * A trace cut for small macro shapes that is flagged as a full cut. MakeTrace regenerates the
 * shape from its description, slices it so it starts at a shape-specific fraction and runs all the
 * way round, and optionally prepends a short straight approach. That approach is capped by a shape
 * size argument and returned with the trace as its approach pline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using static Flux.ShapeMaker;
using static System.Math;
using static Flux.MathUtil;

namespace Flux
{
	/// <summary>
	/// Macro cuts are a special type of cut
	/// for small macro shapes, cut fully along
	/// a very short trace with a limited approach
	/// </summary>
	public class MacroCut : TraceCut
	{
		public MacroCut(E2Pline host, CutConfig config) : base(host, config)
		{
			Flags |= ESFlags.MacroShape | ESFlags.FullCut;
		}

		protected MacroCut() { }

		public override void Dump(TextWriter tw, int flags)
		{
			var lc = Settings;
			tw.Write($"  S:'{EntityPline.Pline.ShapeDesc}'  A:{lc.AppLength}  P:{lc.Pierce}");
			base.Dump(tw, flags);
		}

		protected override TraceData[] MakeTrace()
		{
			var lc = Settings;
			var pline = EntityPline.Pline;

			var sd = pline.ShapeDesc;
			// frac is the slice start: 1.5 by default, 0 for round shapes, and shape-specific
			// otherwise. appLimit caps the approach length, half of Args[0] by default and the
			// whole of it for round shapes.
			double frac = 1.5;
			double appLimit = sd.Args[0] / 2;
			switch (sd.Id)
			{
				case ShapeId.Round:
					frac = 0.0;
					appLimit *= 2;
					break;
				case ShapeId.Hexagon:
				case ShapeId.HalfRound:
					frac = 2.5;
					break;
				case ShapeId.CornerRoundSemi:
					frac = 1.0;
					appLimit = sd.Args[1] / 1.414;
					break;
				case ShapeId.SquareRot:
					frac = 3.0;
					appLimit = sd.Args[1] / 1.414;
					break;
				default:
					break;
			}

			// Build the pline
			var frac0 = frac - 1e-6;
			// For a round shape the start is 0.0, so the end is placed just before 1.0 instead of just
			// before 0.0.
			if (frac == 0.0)
				frac0 = 1.0 - 1e-6;

			var bits = Make(sd);
			bits = bits.Slice(frac, frac0, true);

			// Compute the approach angle
			var approachAngle = bits[0].GetSlopeAt(0.0) + HALF_PI;
			if (sd.Id == ShapeId.CornerRoundSemi || sd.Id == ShapeId.SquareRot)
			{
				approachAngle = sd.Angle - QUARTER_PI;
			}

			// For example, AppLength 3 on a hexagon with Args[0] 4 gives appLimit 2, so the
			// approach is 2 long. A length of 1e-6 or less leaves ap null and bits unchanged.
			var aalen = Min(lc.AppLength, appLimit);
			Pline ap = null;
			if (aalen > 1e-6)
			{
				var p0 = bits.P1.RadialMove(aalen, approachAngle);
				ap = new Pline(new[] { p0, bits.P1 });
				// The lead-in point is also prepended to the trace itself, so cutting starts at
				// the end of the approach.
				bits.Prepend(p0);
			}

			return new TraceData[] { new(bits, (float)frac, ap, Sheaf.EAppType.Normal, new(), 0.0f) };
		}

		#region ShapeMaker

		private static Dictionary<ShapeId, int> sShapeIdMap;

		/// <summary>
		/// Built once on first read and reused afterwards.
		/// </summary>
		private static Dictionary<ShapeId, int> ShapeIdMap
		{
			get
			{
				if (sShapeIdMap == null)
				{
					sShapeIdMap = new()
					{
						{ ShapeId.K_LINE, 0 },
						{ ShapeId.K_POINT, 1 },
						{ ShapeId.K_TRIANGLE, 5 },
						{ ShapeId.K_STAR_7, 10 },
						{ ShapeId.K_STAR_PENT, 3 },
						{ ShapeId.K_BIPOINT_DEL, 7 },
						{ ShapeId.K_BIPOINT_ADD, 8 },
						{ ShapeId.K_BIPOINT_COPY, 9 },
						{ ShapeId.K_RHOMBUS, 12 },
						{ ShapeId.K_CROSS, 14 },
						{ ShapeId.K_ARROW, 17 },
						{ ShapeId.K_ANCHOR, 16 },
					};
				}
				return sShapeIdMap;
			}
		}
		#endregion
	}
}
