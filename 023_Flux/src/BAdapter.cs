/*
 * Describes a tool adapter that works as a punch holder when IsUpperAdapter is set and as a die
 * holder otherwise. It decides by comparing valencies which dies, punches and other adapters it
 * can carry.
 */
using System.Diagnostics.Contracts;
using System.Text.Json.Serialization;

namespace Flux
{
	public class BAdapter : BTool
	{
		[AuIgnoreDefault] public bool IsUpperAdapter;
		[AuIgnoreDefault] public float YShift;

		[Pure] public override EKind Kind => IsUpperAdapter ? EKind.PunchHolder : EKind.DieHolder;

		public bool CanHold(BDie die, bool isManualMount)
		{
			// Upper adapters never hold dies. For automatic mounting, a die 149 high or more is
			// also refused when IsExtender is set.
			if (die == null || (!isManualMount &&
                die.Height >= 149 && IsExtender || IsUpperAdapter))
                return false;
			if (TopValency != die.BottomValency)
				return false;
			if (TopValency == EBValency.Custom && !Name.EqualsIC(die.CustomHolder))
				return false;
			return true;
		}
		public bool CanHold(BDie die) => CanHold(die, false);
		public bool CanHold(BPunch punch, bool relaxed)
		{
			if (!IsUpperAdapter || punch == null) return false;
			if (BottomValency == punch.TopValency) return true;
			// Relaxed matching also pairs H308 valencies when the punch radius lies between 14.9
			// and 25.1.
			if (relaxed && BottomValency.IsH308() && punch.TopValency.IsH308() && punch.Radius.Between(14.9, 25.1)) return true;
			return false;
		}
		public bool CanHold(BPunch punch) => CanHold(punch, false);
		public bool CanHold(BAdapter adapter) => !adapter.IsUpper ? TopValency == adapter.BottomValency : BottomValency == adapter.TopValency;
		public override string ToString() => "Adapter:" + Name;
	}
}
