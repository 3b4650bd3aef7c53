/*
 * Holds one laser condition of a page: its kind, an operation code and a row of float values. The
 * values are read through field indexes that the page's owning book maps per field. LaserOp is
 * read as a cut type for Path conditions and as a pierce type for Point conditions. That reading
 * drives ToString, IsMarking and the other flags.
 */
using System.Collections.Generic;
using static Flux.LaserDBField.EFields;

namespace Flux
{
	public class LaserCondition
	{
		public enum EKind : int
		{
			Path = 0,
			Point = 1,
			EdgeCtrl = 2,
		}
		public int Id;
		public string Name;
		public EKind Kind;
		public short LaserOp;
		public string Layer;
		public float GeomSize;
		public LaserDBPage Owner;
		public float[] Val;
		public Dictionary<SH, object> SHDict;
		public float[] UVal;

		public float Speed => GetValue(LaserDBField.EFields.Speed);
		public float GasPressure => GetValue(LaserDBField.EFields.GasPressure);
		public float KerfWidth => GetValue(LaserDBField.EFields.KerfWidth);
		public float NozzleDistance => GetValue(LaserDBField.EFields.NozzleDistance);
		public float PierceTime => GetValue(LaserDBField.EFields.PierceTime);		

		public override string ToString()
		{
			switch(Kind)
			{
				case EKind.Path:
					return $"{((ECut)LaserOp).XL()}.{Name} Condition #{Id}  >{GeomSize}";
				case EKind.Point:
					return $"{((EPierce)LaserOp).XL()}.{Name} Condition #{Id}";
				case EKind.EdgeCtrl:
					return $"EdgeCtrl.{Name} Condition #{Id}";
				default:
					throw new UnexpectedException($"Unknown laser condition kind:{Kind}");
			}
		}

		/// <summary>
		/// UI color of the cutting condition.
		/// </summary>
		public Color32 GetUIColor()
		{
			return LaserDBPage.GetCutConditionUIColor(this);
		}

		public bool IsMarking
		{
			get
			{
				if(Kind == EKind.Path)
				{
					var t = (ECut)LaserOp;
					return t == ECut.Mark || t == ECut.DotMark;
				}
				if(Kind == EKind.Point)
				{
					var t = (EPierce)LaserOp;
					return t == EPierce.Mark;
				}
				return false;
			}
		}

		public bool IsVaporize => Kind == LaserCondition.EKind.Path && LaserOp == (short)ECut.Vaporize;

		/// <summary>
		/// Compares Id with the page's first Cut path condition, so Owner must be set and the page
		/// must hold at least one such condition.
		/// </summary>
		public bool IsStdCC => Kind == LaserCondition.EKind.Path && LaserOp == (short)ECut.Cut && Owner.StdCC.Id == Id;

		public float GetValue(LaserDBField.EFields e)
		{
			// Point conditions use the pierce-condition index and other kinds use the
			// cut-condition index; an index past the end of Val gives 0 instead of throwing.
			var index = Kind == EKind.Point ? Owner.Owner.GetPCFieldIndex(e) : Owner.Owner.GetCCFieldIndex(e);

			if(index < Val.Length)
			{
				return Val[index];
			}

			return 0;
		}

		/// <summary>
		/// Whether this CC has the pierce line value field and b&d WithPl.
		/// </summary>
		public bool WithPierceLine
		{
			get
			{
				// The pierce field map is used whatever the Kind, and any value above zero counts
				// as set.
				var hasPierceFlag = Owner.Owner.GetPCFieldIndex(ValdanoPierceLine);
				if(hasPierceFlag < Val.Length)
				{
					if(Val[hasPierceFlag] > 0)
					{
						return true;
					}
				}
				return false;
			}
		}
	}
}
