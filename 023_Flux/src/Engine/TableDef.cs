namespace Flux;

/// <summary>
/// The work table of a cut machine: travel (stroke) of the axes, the sheet clamps, and the axis
/// dynamics the cutting-time estimate (Leto) works with.
/// </summary>
public class TableDef
{
	/// <summary>Travel of the X and Y axes.</summary>
	public Size2 Stroke;
	/// <summary>Machining ranges of the primary and secondary positioning; their product is the full range.</summary>
	public Bound2 PrimaryStrokeBound;
	public Bound2 SecondaryStrokeBound;
	/// <summary>The sheet can be repositioned during a program.</summary>
	public bool CanReposition;
	/// <summary>Clamps used for every sheet size, unless ClampsBySize gives a set for the size.</summary>
	public ClampDef[] Clamps;
	/// <summary>Clamp sets by sheet length; the set whose SheetSize is nearest is used.</summary>
	public ClampSet[] ClampsBySize;
	public TableDynamics Dynamics = new();

	public class ClampSet
	{
		public double SheetSize;
		/// <summary>Clamp positions along the clamped sheet edge for this sheet size.</summary>
		public float[] Clamps;
	}

	/// <summary>Motion limits of one axis.</summary>
	public class AxisDynamics
	{
		public double Velocity;
		public double Acceleration;
		public double Jerk;
		public double PathTransJerkLimit;
		public double AccelOvlFactor;
	}

	/// <summary>Motion limits of the table axes and of the cutting path.</summary>
	public class TableDynamics
	{
		public AxisDynamics X = new();
		public AxisDynamics Y = new();
		public double PathJerk;
		public double CurveEffectOnPathAccel;
		public double IpoCycleTime;
		public double ALimitWithDistanceRegulation;
		public double VLimitWithDistanceRegulation;
	}
}
