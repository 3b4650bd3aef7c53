/*
 * Describes each laser cutting parameter: its value kind, allowed range or list of choices,
 * display units and metric-to-inch factor. The static Fields list holds one descriptor per EFields
 * member other than Last, in the enum's order, so LaserDBFieldValue can find a field's descriptor
 * by its integer id.
 */
namespace Flux
{
	public class LaserDBField
	{
		public enum EFieldType
		{
			EInt,
			EBool,
			EFloat,
		};

		public enum EFields
		{
			ValdanoContourSize,
			ValdanoReducedSpeedOnOff,
			KerfWidth,
			Power,
			GatingFrequency,
			Speed,
			NozzleDistance,
			GasPressure,
			ValdanoPlasmaSensorOnOff,
			ValdanoPierceLine,
			ValdanoPierceType,
			PierceTime,
			ValdanoRampCycleNumber,
			BlowoutTime,
			OilMistOnOff,
			PierceGas,
			Last,
		};

		public readonly EFields FieldName;
		public readonly EFieldType Type;
		/// <summary>
		/// Range bounds for EInt fields built from int arguments; the other constructors leave them
		/// at zero.
		/// </summary>
		public readonly int NMin, NMax;
		public readonly float FMin, FMax;
		public readonly int[] AllowedNValues;
		public readonly float[] AllowedFValues;
		public readonly string[] AllowedSValues;
		public string MetricUnits, InchUnits;
		public bool Hidden;
		/// <summary>
		/// Multiplier from the metric value to the inch value, where 1 means no conversion; for
		/// Speed, 2 m/min times 3.2808398 gives about 6.56 feet/min.
		/// </summary>
		public double MetricToInch = 1;

		/// <summary>
		/// Fields built this way are EBool and carry no range or choices.
		/// </summary>
		public LaserDBField(EFields fn) { FieldName = fn; Type = EFieldType.EBool; }
		public LaserDBField(EFields fn, int min, int max, int[] allowedValues) { FieldName = fn; NMin = min; NMax = max; AllowedNValues = allowedValues; Type = EFieldType.EInt; }
		public LaserDBField(EFields fn, float min, float max, float[] allowedValues) { FieldName = fn; FMin = min; FMax = max; AllowedFValues = allowedValues; Type = EFieldType.EFloat; }
		/// <summary>
		/// String choices are stored as an EInt field, with NMin and NMax left at zero.
		/// </summary>
		public LaserDBField(EFields fn, string[] allowedValues) { FieldName = fn; AllowedSValues = allowedValues; Type = EFieldType.EInt; } // enums

		/// <summary>
		/// Adds the unit for the chosen system in parentheses only when one is set. Any unit other
		/// than MM takes the inch units.
		/// </summary>
		public string DisplayName(EUnit unit) { return unit == EUnit.MM ? FieldName.XL() + (MetricUnits == null ? "" : " (" + MetricUnits + ")") : FieldName.XL() + (InchUnits == null ? "" : " (" + InchUnits + ")"); }

		/// <summary>
		/// Entry order must match EFields, since entries are looked up by the enum's integer value.
		/// Int bounds, as for ValdanoRampCycleNumber, bind to the int constructor and float bounds
		/// to the float one. NozzleDistance is the only ranged field that allows negative values.
		/// </summary>
		public static List<LaserDBField> Fields = new List<LaserDBField>()
				{
				new LaserDBField (EFields.ValdanoContourSize,FX.GetEnumNames(typeof(EValdanoContourSizes))){ Hidden=true },
				new LaserDBField (EFields.ValdanoReducedSpeedOnOff),
				new LaserDBField (EFields.KerfWidth,0,float.MaxValue,null ){ MetricToInch = 1.0 / 25.4, MetricUnits=EUnit.MM.XL(), InchUnits = EUnit.Inch.XL() },
				new LaserDBField (EFields.Power,0,float.MaxValue,null ),
				new LaserDBField (EFields.GatingFrequency,0,float.MaxValue,null ),
				new LaserDBField (EFields.Speed,0,float.MaxValue,null ){ MetricToInch = 3.2808398, MetricUnits="m/min", InchUnits="feet/min"},
				new LaserDBField (EFields.NozzleDistance,float.MinValue,float.MaxValue,null ){ MetricToInch = 1.0 / 25.4, MetricUnits=EUnit.MM.XL(), InchUnits = EUnit.Inch.XL() },
				new LaserDBField (EFields.GasPressure,0,float.MaxValue,null ),
				new LaserDBField (EFields.ValdanoPlasmaSensorOnOff),
				new LaserDBField (EFields.ValdanoPierceLine),
				new LaserDBField (EFields.ValdanoPierceType,FX.GetEnumNames(typeof(EValdanoPierceTypes))){ Hidden=true },
				new LaserDBField (EFields.PierceTime,0,float.MaxValue,null ),
				new LaserDBField (EFields.ValdanoRampCycleNumber,0,int.MaxValue,null ),
				new LaserDBField (EFields.BlowoutTime,0,float.MaxValue,null ),
				new LaserDBField (EFields.OilMistOnOff),
				new LaserDBField (EFields.PierceGas,FX.GetEnumNames(typeof(EGasTypes)))
				};
			}
}
