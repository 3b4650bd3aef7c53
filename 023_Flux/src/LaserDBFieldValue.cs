/*
 * Binds one field descriptor to a slot in a float array, so every field kind is read and written
 * as a float at mIndex.
 */
namespace Flux
{
	public class LaserDBFieldValue
	{
		readonly int mId, mIndex;
		readonly float[] mCCData;
		public LaserDBFieldValue(int fieldId, int fieldIndex, float[] data) { mId = fieldId; mIndex = fieldIndex; mCCData = data; }
		/// <summary>
		/// mId indexes Fields, so it must be an EFields position from 0 to 15.
		/// </summary>
		public LaserDBField Field => LaserDBField.Fields[mId];

		public object Value
		{
			get => LaserDBField.Fields[mId].Type switch { LaserDBField.EFieldType.EBool => ValueB, LaserDBField.EFieldType.EFloat => ValueF, LaserDBField.EFieldType.EInt => ValueN, _ => null };
			// The boxed type must match the field's Type exactly; a boxed double given to an
			// EFloat field throws InvalidCastException on unboxing.
			set
			{
				switch(LaserDBField.Fields[mId].Type)
				{
					case LaserDBField.EFieldType.EBool: ValueB = (bool)value; break;
					case LaserDBField.EFieldType.EFloat: ValueF = (float)value; break;
					case LaserDBField.EFieldType.EInt: ValueN = (int)value; break;
				}
			}
		}

		/// <summary>
		/// Truncates toward zero, so a stored 2.7 reads as 2.
		/// </summary>
		public int ValueN { get => (int)ValueF; set => ValueF = value; }
		public float ValueF { get => mCCData[mIndex]; set => mCCData[mIndex] = value; }
		/// <summary>
		/// Any nonzero value reads as true; true is stored as 1.
		/// </summary>
		public bool ValueB { get => ValueF != 0; set => ValueF = value ? 1 : 0; }
	}
}
