using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	/// <summary>
	/// The LiftMaster unloader of a cut machine: suction cups mounted on numbered valves at
	/// positions of the gripper frame. Stored in the machine's unloader.curl.
	/// </summary>
	public class LiftMaster : IUnloader
	{
		/// <summary>A kind of suction cup the unloader can carry.</summary>
		public class SuctCup
		{
			public int Id;
			public string Description;
		}

		/// <summary>A cup mounted on a valve at (X, Y) of the gripper frame.</summary>
		public class MountedSuctCup
		{
			public int CupId;
			public short ValveNumber;
			public float X;
			public float Y;
			public bool Disabled;

			public MountedSuctCup() { }

			public MountedSuctCup(int cupId, int valve, float x, float y)
			{
				CupId = cupId;
				ValveNumber = (short)valve;
				X = x;
				Y = y;
			}

			/// <summary>The kind of cup mounted.</summary>
			public SuctCup Cup => Cups.FirstOrDefault(a => a.Id == CupId) ?? new SuctCup { Id = CupId, Description = CupId.ToString() };
		}

		/// <summary>The kinds of suction cup ("unloader:cups.curl").</summary>
		public static List<SuctCup> Cups => sCups ??= BA.ExistsRead("unloader:cups.curl") ? AuCurl.Load("unloader:cups.curl") as List<SuctCup> ?? new List<SuctCup>() : new List<SuctCup>();
		static List<SuctCup> sCups;

		public int Id { get; set; }
		public string Name { get; set; } = "LiftMaster";
		public string Version { get; set; } = "1";
		public bool CanLoadSheet => true;
		public bool CanUnloadParts => true;

		public List<MountedSuctCup> MountedCups = new List<MountedSuctCup>();

		public byte[] ConfigureLoader(Layout lay) => null;
		public byte[] ConfigurePickup(CutEntity ce) => null;
	}
}
