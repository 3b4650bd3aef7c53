using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public partial class BendAidPos
	{
		private bool mEnabled;

		[AuDefault(float.NaN)]
		private float mX = float.NaN;

		private float mZ;

		private BendAidDef _bendAidDef;

		private readonly BendOp mOp;

		private readonly int mN;

		/*
		 * The edge's x-span spans from the left of the heel and to the right of the toe. Further, the y- and z-span 
		 * spans from the edge of the die and downward. The holes only apply to the edge part of the bend aid and 
		 * ignores the support.
		 * 
		 *     o---\
		 *     |    \ TABLE/SUPPORT
		 *  e  |     \
		 *  d  |          = to thickness of the flat
		 *   o |     /
		 *    \| EDGE
		 *     *
		 *      \
		 *         MATERIAL
		 *          BEING
		 *          BENT
		 * 
		 * e = the end of edge
		 * d = the bend aid die
		 * o = the holes defined in the bend aid's NC program
		 * 
		 * X = 0 when pointing to d, negative to the left and positive to the right.
		 * Y = 0 when pointing to e, negative towards the flat and positive toward the material.
		 * Z = 0 when pointing to the table/support
		 * 
		 * ö x +
		 *  \|
		 * y+ *--- y+
		 *   |
		 *   z+
		 * z+ not into
		 * the paper
		 */

		public BendAidPos(BendOp op, int n)
		{
			mOp = op;
			mN = n;
		}

		[Used]
		BendAidPos()
		{
		}

		internal double GetSupportFraction()
		{
			if (Missing) return 0;

			// We've already chosen a z-height in BendAidPlacer,
			var fpt = BendAidDef.Table.MidPoint().MoveX(X - mOp.MappingPt.X);

			// get the half size of the Table/support of the bend aid
			var hw = Support.Width / 2;
			var hh = Support.Height / 2;

			var FLAT = LocalFlatImage;
			var fdc = new Bound2(LocalFlat).Midpoint;
			// The image is sampled at 4 units per pixel and centred on the flat's bound midpoint;
			// image y runs opposite to flat y.
			int ox = (int)((fpt.X - fdc.X) / 4.0 + FLAT.Width / 2);
			int oy = (int)((fdc.Y - fpt.Y) / 4.0 + FLAT.Height / 2);
			int wx = (int)(hw / 4.0 + .5);
			int wy = (int)(hh / 4.0 + .5);

			int countMatch = 0;
			int count = 0;
			for (int ex = -wx; ex <= wx; ex++)
			{
				for (int ey = -wy; ey <= wy; ey++)
				{
					// Bits 8 to 15 of the pixel are read; a value above 127 counts as support.
					uint px = (FLAT.GetPixel(ex + ox, ey + oy) >> 8) & 0xff;
					if (px > 127) countMatch++;
					count++;
				}
			}
			return (double)countMatch / count;
		}

		internal DRange GetStroke(int n)
		{
			var tech = mOp.Tech;
			var m = tech.BMachine;
			var ba = m.BendAids[n];
			// How much do we have to adjust for the bend aid's own dimensions.
			var range = m.BAXStroke;
			range.Min -= ba.XExtent.Min;
			range.Max -= ba.XExtent.Max;

			if (n > 0) // If we're on the left side...
			{
				var lba = m.BendAids[n - 1];
				// ...and we're at least one op away from a table...
				if (lba.Kind != BendAidDef.EKind.Table)
				{
					var prev = mOp.BAPos[n - 1];
					// The 10 keeps a gap between neighbouring aids, and the limit is taken from
					// the neighbour's position in this same op.
					range.Min = prev.X + lba.XExtent.Max - ba.XExtent.Min + 10; // stroke depends on op
				}
			}
			if (n < m.BendAids.Length - 1) // If we're on the right side...
			{
				var rba = m.BendAids[n + 1];
				// ...and we're at least one op away from a table...
				if (rba.Kind != BendAidDef.EKind.Table)
				{
					var next = mOp.BAPos[n + 1];
					range.Max = next.X + rba.XExtent.Min - ba.XExtent.Max - 10;
				}
			}

			var origin = new DRange(-m.TableLength / 2 - ba.XExtent.Min, m.TableLength / 2 - ba.XExtent.Max);

			// On a tandem, aids 0 and 1 belong to the left table and the rest to the right.
			if (m.IsTandem)
				origin = origin.Translated(n < 2 ? -m.TableLength / 2 : m.TableLength / 2);
			// The result combines the table-derived range with the stroke range.
			return origin * range;
		}

		public BendAidPos Mirrored()
		{
			// Mirroring swaps left and right indices: 0 and 1 on a single machine, 0 to 3 and 1 to
			// 2 on a tandem.
			var i = mOp.Tech.BMachine.IsTandem ? 3 - mN : 1 - mN;
			return new BendAidPos(mOp, i) { mEnabled = mEnabled, mX = -mX, mZ = mZ };
		}

		public Point2 Centroid => (Point2)Support.Midpoint;

		public bool Enabled
		{
			get => mEnabled;
			set { if (!BA.Set(ref mEnabled, value)) return; mOp.Dirty(EBStatus.BAMissing | EBStatus.BAPoor); mOp.Tech.CodeDirty = true; }
		}

		/// <summary>
		///  Tells whether, for example, a notch has moved to the location of the bend part of the bend aid.
		/// </summary>
		public bool Missing
		{
			get
			{
				var flat = LocalFlat;
				return flat == null || !flat.Any(a => a.Bound.Intersects(Support));
			}
		}


		/// <summary>Returns the flat computed by the bend aid placer at this Z height.</summary>
		Pline[] LocalFlat => mOp.BAPlacer.Flats.FirstOrDefault(a => a.Item1.EQ(Z, 0.001)).Item2;

		Figure LocalFlatImage => mOp.BAPlacer.FlatFigures.FirstOrDefault(a => a.Item1.EQ(Z, 0.001)).Item2;

		/// <summary>
		/// True when the point follows from the previous op, false when it's a user set, or it's changed in another op.
		/// </summary>
		public bool IsXFollowingPrev => mX.IsNaN();

		public float X
		{
			get
			{
				if (mX.IsNaN())
				{
					if (mOp.SeqNo == 0)
						return mX = mN == 0 ? -1000 : 1000;
					// A NaN X takes its value from the same aid in the previous op, reaching back
					// recursively to the first op.
					return mOp.PrevOp.BAPos[mN].X;
				}
				return mX;
			}
			set => BA.Set(ref mX, value, Dirty);
		}

		public float Z
		{
			get => mZ;
			set
			{
				if (BA.Set(ref mZ, value))
				{
					// Aids of this kind share one Z; setting one copies the value to all of them.
					// The recursion stops because BA.Set reports no change once the values are
					// equal.
					if (BendAidDef.Kind == BendAidDef.EKind.TB8000_3000NT)
					{
						var m = mOp.Tech.BMachine;
						for (int i = 0; i < m.BACount; i++)
							if (m.BendAids[i].Kind == BendAidDef.EKind.TB8000_3000NT)
								mOp.BAPos[i].Z = Z;
					}
					Dirty();
				}
			}
		}

		BendAidDef BendAidDef
		{
			get
			{
				if (_bendAidDef != null)
					return _bendAidDef;
				var m = mOp.Tech.BMachine;
				if (!mOp.Tech.IsHalfTandem)
					return _bendAidDef = m.BendAids[mN];
				// This is a HalfTandem with LModel/RModel.... and yet the things we need are accessible on the Tandem instead? :(
				var tandemID = m.Extra["TandemID"] + m.InstanceSuffix;
				var tandem = BendMachine.Get(tandemID);
				_bendAidDef = tandem.BendAids[mN];
				return _bendAidDef;
			}
		}

		private void Dirty()
		{
			mOp.Dirty(EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor);
			foreach (var op in mOp.Tech.Ops.After(mOp))
			{
				// Dirtying stops at the first later op that has its own X, because ops after it no
				// longer follow this one.
				if (!op.BAPos[mN].mX.IsNaN()) break;
				op.Dirty(EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor);
			}
			mOp.Tech.CodeDirty = true;
		}

		internal void Init(Dictionary<string, object> dict)
		{
			// Keys are read for R when the index is 1 and for L otherwise.
			var c = mN == 1 ? 'R' : 'L';
			foreach (var (k, v) in dict)
			{
				if (k == $"{c}BAEnabled") mEnabled = (bool)v;
				if (k == $"m{c}BAPos") mX = (float)(double)v;
				if (k == $"{c}BALiftPos") mZ = (float)v;
			}
		}

		public override string ToString() => $"BA[{mN}] Enabled={mEnabled} X={mX} Z={mZ}";
	}
}
