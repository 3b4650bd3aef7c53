namespace Flux
{
	public partial class BendAidPos
	{
		/// <summary>
		/// The table (support) of the bend aid in the local flat: the aid's table bound shifted along X
		/// to this aid's position relative to the op's mapping point.
		/// </summary>
		Bound2 Support
		{
			get
			{
				var dx = (float)(mX - mOp.MappingPt.X);
				var t = BendAidDef.Table;
				return new Bound2(t.XMin + dx, t.YMin, t.XMax + dx, t.YMax);
			}
		}
	}
}
