/*
 * Holds bending-machine settings: the NC file extension chosen from the tech and a table length
 * that CADRoute checks a part's longest bend against.
 */
using PX = Dradetor.PX;

namespace Dradetor
{
	public class BendMachine : NCMachine
	{
		public BendMachine() : base(0, "", EProcess.Bending)
		{
		}

		public BendMachine(int id, string name, ETech tech = ETech.Bend) : base(id, name, EProcess.Bending)
		{
			Tech = tech;

			// Bend tech writes "bnc" NC files; every other tech writes "xml".
			NCExtension = tech == ETech.Bend ? "bnc" : "xml";
		}

		public float TableLength
		{
			get => mTableLength;
			set
			{
				if (value.EQ(mTableLength)) return;
				mTableLength = value;
				PFire(EProp.TableLength);
			}
		}
		float mTableLength;

		public DRange NCCodeID { get => Settings.Bend.NCCodeIDRange; }


		public static new BendMachine Get(int id) => Machine.Get(id) as BendMachine;
		public static new BendMachine Get(string name) => Machine.Get(name) as BendMachine;
	}
}
