namespace Flux;

/// <summary>
/// The crash-test state a FoldTech keeps across its fold steps.
/// </summary>
/// <remarks>Collects which machine parts and part entities crashed, and shows them red.</remarks>
public class FCrashState
{
	readonly FoldTech mTech;
	readonly HashSet<E3Thick> mEnts = new();

	public FCrashState(FoldTech tech)
	{
		mTech = tech;
	}

	public EFStatus Status { get; private set; }
	public bool Rotor => (Status & EFStatus.RotorCrash) != 0;
	public bool RFrame => (Status & EFStatus.RFrameCrash) != 0;

	public void Reset()
	{
		Status = EFStatus.OK;
		mEnts.Clear();
	}

	public void Add(EFStatus crash) => Status |= crash;
	public void Hit(E3Thick ent) => mEnts.Add(ent);

	/// <summary>Shows the crashed machine parts and entities red (and all others not).</summary>
	public void PaintRed()
	{
		var mech = mTech.SimMechanism;
		mech.RotorRed = Rotor;
		mech.RFrameRed = RFrame;
		foreach (var ent in mTech.Ents)
			ent.IsColliding = mEnts.Contains(ent);
	}
}
