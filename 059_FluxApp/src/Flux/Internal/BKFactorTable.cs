/*
 * Shows an array of Material.BKFactor entries as an editable two-column grid of doubles, RTRatio
 * then KFactor. Accepted edits are written straight into the caller's array, and the dirty
 * callback is invoked after each one.
 */
using System;

namespace Flux.Internal
{
	internal class BKFactorTable : FTable
	{
		public BKFactorTable( Material.BKFactor[] data, Action dirty ) : base()
		{
			mData = data;
			mDirty = dirty;
			Render();
		}

		protected override string[] ColName { get { return new string[] { 855.XL(), 856.XL() }; } }
		protected override EType[] ColType { get { return new EType[] { EType.Double, EType.Double }; } }
		protected override double[] ColWidth { get { return new double[] { 10, 10 }; } }

		protected override int Rows { get { return mData.Length; } }

		protected override object Get( int row, int col )
		{
			Material.BKFactor bk = mData[ row ];

			return col == 0 ? bk.RTRatio : (object)bk.KFactor;
		}

		protected override bool Set( int row, int col, object value )
		{
			// Accepted ranges are 0.1 to 999 for column 0 and 0.01 to 0.9 for column 1. For
			// example, 0.45 in column 1 is stored as a float, while 1.2 returns false and leaves
			// the row unchanged.
			double v = value.ToString().ToDouble();
			switch ( col )
			{
				case 0:
					if ( v.Between( 0.1, 999 ) )
					{
						mData[ row ].RTRatio = (float)v;
						mDirty();
						return true;
					}
					break;
				case 1:
					if ( v.Between( 0.01, 0.9 ) )
					{
						mData[ row ].KFactor = (float)v;
						mDirty();
						return true;
					}
					break;
			}
			return false;
		}

		private Material.BKFactor[] mData;
		private Action mDirty;
	}
}
