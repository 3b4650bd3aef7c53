/*
 * Exposes one bend aid of the tech's current simulation op as editable X and Z values, reading and
 * writing that op's BendAidPos at this index and selecting the matching mechanism. Setting X also
 * walks the later ops that inherit X. The first one whose stroke cannot contain the new value gets
 * the old value pinned, which stops the inheritance there.
 */
using System;
using System.Linq;

namespace Flux
{
	class BendAidProxy
	{
		public readonly BendTech Tech;
		private readonly Mechanism Mech;
		public const int Gap = 10;
		public readonly int Index;

		public BendAidProxy(BendTech tech, int n)
		{
			var m = (Tech = tech).GetBendAidMechs(tech.SimMechanism);
			Mech = m?[n, 0];
			Index = n;
		}

		public Point2 Center => Pos.Centroid;
		[Used]
		public bool IsSelected
		{
			get => Mech.IsSelected;
			set => Mech.EnumTree.ForEach(a => a.IsSelected = value);
		}

		public DRange Stroke => Pos.GetStroke(Index);

		public double X
		{
			get => Pos.X;
			set
			{
				void CheckAndSetXForNextOps(float oldX, float x)
				{
					var ops = Tech.Ops.After(Op);
					foreach (var prev in ops)
					{
						var pos = prev.BAPos[Index];
						if (pos.IsXFollowingPrev) // If this prev op has no value set...
						{
							if (!pos.GetStroke(Index).Contains(x)) // ...but following it would send it beyond its stroke...
							{
								pos.X = oldX; // ...then set the previous op's value.
								break;
							}
						}
						else
							break;
					}
				}
				var oldX = Pos.X;
				Pos.X = (float)value;
				CheckAndSetXForNextOps(oldX, Pos.X);
			}
		}

		public double Z
		{
			get => Pos.Z;
			set => Pos.Z = (float)value;
		}

		private BendAidPos Pos => Op.BAPos[Index];

		BendOp Op => Tech.SimOp;
	}
}
