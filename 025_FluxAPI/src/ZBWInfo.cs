/*
 * Report row for one ZBW mount, giving its kind, tool, length and a translated position label;
 * FoldTech.ZBWInfos builds these.
 */
using mf;

namespace Flux.API
{
	public class ZBWInfo
	{
		private readonly ZBWMount.EKind mKind;

		private string mTool;

		private double mLength;

		private int mPosition;

		[Rep(4539, AutoInclude = true)]
		public string Kind => mKind.XL();

		[Rep(642, AutoInclude = true)]
		public double Length => mLength;

		[Rep(644, AutoInclude = true)]
		public string Tool => mTool;

		/// <summary>
		/// mPosition indexes the list from XLSplit: 0 when there is no mount, 1 when the carrier is
		/// not forward, and 2 when it is.
		/// </summary>
		[Rep(4540, AutoInclude = true)]
		public string Position => MiscExtensions.XLSplit(4542)[mPosition];

		public ZBWInfo(ZBWMount.EKind kind, string tool, double length, int position)
		{
			mKind = kind;
			mLength = length;
			mPosition = position;
			mTool = tool;
		}
	}

}
