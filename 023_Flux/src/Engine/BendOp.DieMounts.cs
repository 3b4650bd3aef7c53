using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public sealed partial class BendOp
	{
		/// <summary>
		/// The die mounts of the setup under this bend: as PunchMounts, the mounts whose X span
		/// overlaps one of the op's spans (moved into machine X by MappingPt.X); all dies on a
		/// half-tandem machine.
		/// </summary>
		public BendMount[] DieMounts
		{
			get
			{
				if (_dieMounts == null)
				{
					var l = new List<BendMount>();
					if (mSetup != null)
					{
						var xSpans = XSpans.Select(a => a.Translated(MappingPt.X)).ToList();
						foreach (var mount in mSetup.Mounts)
							if (mount.Tool is BDie && mount.Setup != null)
								if (Owner.IsHalfTandem || xSpans.Any(a => a.Overlaps(mount.XSpan)))
									l.Add(mount);
					}
					_dieMounts = l.ToArray();
				}
				return _dieMounts;
			}
		}
	}
}
